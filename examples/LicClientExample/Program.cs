/*
 * Exercises the licensing COM interfaces through a ClientAppComponent. It subscribes handlers to
 * the three events, calls the licence methods, drives a licence dialog and an observer, and fills
 * the settings of the serial, network and internet licence objects. Then it unsubscribes and
 * disposes. The handlers are kept in variables because -= must receive the same delegate instances
 * that += added.
 */
using System;
using LicClientComponent;
using LicClientUILib;

// Runs each licensing job against the stand-in component, which refuses every licence.
var app = new ClientAppComponent("Example");
// The ref parameter forces explicit parameter types on the lambda. Setting valid is the answer
// passed back to the caller of the event.
_IClientAppEvents_ValidateLicenseEventHandler onValidate = (ClientApp a, string options, int type, ref bool valid) =>
{
    Console.WriteLine($"ValidateLicense: options '{options}', type {type}; answering valid");
    valid = true;
};
_IClientAppEvents_LicenseChangedEventHandler onChanged = (a, source, result) =>
    Console.WriteLine($"LicenseChanged: {source}, {(LICENSE_RESULT)result}");
_IClientAppEvents_LicenseLostEventHandler onLost = a => Console.WriteLine("LicenseLost");

ClientApp clientApp = app;
clientApp.ValidateLicense += onValidate;
clientApp.LicenseChanged += onChanged;
clientApp.LicenseLost += onLost;

clientApp.Register();
Console.WriteLine($"Registered: {clientApp.IsRegistered()}");
Console.WriteLine($"Valid: {clientApp.IsValid("", (int)LICENSE_TYPE.TYPE_ANY)}, active: {clientApp.IsActive()}");
// CheckLicense is expected to fill buffer; if it stays null, the cast on the next line throws
// NullReferenceException.
object buffer = null;
clientApp.CheckLicense(ref buffer);
Console.WriteLine($"CheckLicense: {(LICENSE_RESULT)buffer}");
Console.WriteLine($"ReportError: {(LICENSE_RESULT)clientApp.ReportError(IntPtr.Zero, false)}");
clientApp.InstallLicense(IntPtr.Zero, (uint)LICENSE_TYPE.TYPE_ANY);

LicenseDialog dialog = new LicenseDialogComponent();
dialog.LoadRegisteredApplications();
Console.WriteLine($"Dialog ShowModal: {(LICENSE_RESULT)dialog.ShowModal(IntPtr.Zero)}");
dialog.ImportLicenseFile(IntPtr.Zero, "licence.lic", true);
dialog.RemoveApplication(clientApp);

var observer = new LicenseObserverComponent();
observer.AddApplication(clientApp);
Console.WriteLine($"ObserveLicenses: {observer.ObserveLicenses(1000, IntPtr.Zero, 0)}, state {observer.State}");
observer.SuspendObserver();
Console.WriteLine($"Observer state: {observer.State}");
observer.ResumeObserver();
observer.KillObserver();
Console.WriteLine($"Observer state: {observer.State}");

// Each cast throws InvalidCastException if SelectLicense returns an object without that interface.
var serial = (ISerialNumberLicense)clientApp.SelectLicense((uint)LICENSE_TYPE.TYPE_SIMPLE);
serial.LicenseOwner = "Owner";
serial.SerialNumber = "0000-0000";
var network = (INetworkLicense)clientApp.SelectLicense((uint)LICENSE_TYPE.TYPE_NETWORK);
network.ServerAddress = "localhost";
network.Timeout = 30;
var internet = (IInternetLicense)clientApp.SelectLicense((uint)LICENSE_TYPE.TYPE_INTERNET);
internet.InternetServer = "localhost";
Console.WriteLine($"Settings: {serial.LicenseOwner} {serial.SerialNumber}, {network.ServerAddress}:{network.Timeout}, {internet.InternetServer}");
Console.WriteLine($"Valid after settings: {clientApp.IsValid("", (int)LICENSE_TYPE.TYPE_NETWORK)}");

clientApp.Unregister();
clientApp.ValidateLicense -= onValidate;
clientApp.LicenseChanged -= onChanged;
try
{
    // The last removal releases the connection point with Marshal.ReleaseComObject, which
    // exists only where COM runs.
    clientApp.LicenseLost -= onLost;
}
catch (PlatformNotSupportedException e)
{
    Console.WriteLine($"Last handler removed; releasing the connection point: {e.Message}");
}
// Dispose comes after every handler has been removed.
app.Dispose();
Console.WriteLine("Disposed");
