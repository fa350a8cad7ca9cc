/*
 * Stand-in for the native licensing component behind LicClientUILib, which cannot run here (COM
 * does not run on Linux). It is a licence server stand-in and always refuses: no licence is ever
 * valid or active, checks, imports and installs find none, and no key, setting or date passes it.
 * It raises the component's events to the sinks that _IClientAppEvents_EventProvider advises.
 */
namespace LicClientComponent {
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Runtime.InteropServices.ComTypes;
  using LicClientUILib;

  /// <summary>
  /// A client application object with its connection point for _IClientAppEvents.
  /// </summary>
  public sealed class ClientAppComponent : ClientApp, IConnectionPointContainer, IConnectionPoint, IDisposable {
    internal static readonly List<ClientApp> RegisteredApplications = new List<ClientApp>();

    private readonly Dictionary<int, _IClientAppEvents> sinks = new Dictionary<int, _IClientAppEvents>();
    private readonly Dictionary<uint, object> licenses = new Dictionary<uint, object>();
    private readonly _IClientAppEvents_Event events;
    private int nextCookie;
    private bool registered;

    public ClientAppComponent(string applicationName) {
      ApplicationName = applicationName;
      // Joins the events the way the runtime does for a COM class: the provider named by the
      // events interface, created with this object as its connection point container.
      var attribute = typeof(_IClientAppEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>();
      events = (_IClientAppEvents_Event)Activator.CreateInstance(attribute.EventProvider, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { this }, null);
    }

    public string ApplicationName { get; }

    public event _IClientAppEvents_ValidateLicenseEventHandler ValidateLicense {
      add { events.ValidateLicense += value; }
      remove { events.ValidateLicense -= value; }
    }

    public event _IClientAppEvents_LicenseChangedEventHandler LicenseChanged {
      add { events.LicenseChanged += value; }
      remove { events.LicenseChanged -= value; }
    }

    public event _IClientAppEvents_LicenseLostEventHandler LicenseLost {
      add { events.LicenseLost += value; }
      remove { events.LicenseLost -= value; }
    }

    public bool IsActive() {
      return false;
    }

    public bool IsRegistered() {
      return registered;
    }

    /// <summary>
    /// The sinks are asked while validating, but their answer never turns the refusal into success.
    /// </summary>
    public bool IsValid(string Options, int LicenseType) {
      bool valid = false;
      foreach (var sink in new List<_IClientAppEvents>(sinks.Values)) {
        sink.ValidateLicense(this, Options, LicenseType, ref valid);
      }
      return false;
    }

    public void Register() {
      registered = true;
      if (!RegisteredApplications.Contains(this)) RegisteredApplications.Add(this);
      RaiseLicenseChanged(ApplicationName);
    }

    public void Unregister() {
      registered = false;
      RegisteredApplications.Remove(this);
      RaiseLicenseChanged(ApplicationName);
    }

    /// <summary>
    /// No licence is ever found: the buffer receives the refusal and the sinks hear LicenseLost.
    /// </summary>
    public void CheckLicense(ref object pBuffer) {
      pBuffer = (int)LICENSE_RESULT.LIC_INVALID;
      foreach (var sink in new List<_IClientAppEvents>(sinks.Values)) {
        sink.LicenseLost(this);
      }
    }

    public void ReleaseLicense() {
    }

    public int ReportError(IntPtr hParentWindow, bool bAutoRetry) {
      return (int)LICENSE_RESULT.LIC_INVALID;
    }

    /// <summary>
    /// One settings object per licence type, kept so that values set on it are read back.
    /// </summary>
    public object SelectLicense(uint lLicenseType) {
      if (!licenses.ContainsKey(lLicenseType)) {
        switch ((LICENSE_TYPE)lLicenseType) {
          case LICENSE_TYPE.TYPE_SIMPLE:
            licenses[lLicenseType] = new SerialNumberLicense();
            break;
          case LICENSE_TYPE.TYPE_NETWORK:
            licenses[lLicenseType] = new NetworkLicense();
            break;
          case LICENSE_TYPE.TYPE_INTERNET:
            licenses[lLicenseType] = new InternetLicense();
            break;
          default:
            return null;
        }
      }
      return licenses[lLicenseType];
    }

    public void InstallLicense(IntPtr hWndParent, uint lLicenseMask) {
      RaiseLicenseChanged(ApplicationName);
    }

    internal void RaiseLicenseChanged(string source) {
      foreach (var sink in new List<_IClientAppEvents>(sinks.Values)) {
        sink.LicenseChanged(this, source, (int)LICENSE_RESULT.LIC_INVALID);
      }
    }

    public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) {
      if (riid != typeof(_IClientAppEvents).GUID) throw new COMException("No connection point for this interface.", unchecked((int)0x80040200));
      ppCP = this;
    }

    public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) {
      throw new NotSupportedException();
    }

    public void GetConnectionInterface(out Guid pIID) {
      pIID = typeof(_IClientAppEvents).GUID;
    }

    public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) {
      ppCPC = this;
    }

    public void Advise(object pUnkSink, out int pdwCookie) {
      pdwCookie = ++nextCookie;
      sinks[pdwCookie] = (_IClientAppEvents)pUnkSink;
    }

    public void Unadvise(int dwCookie) {
      if (!sinks.Remove(dwCookie)) throw new COMException("Unknown cookie.", unchecked((int)0x80040200));
    }

    public void EnumConnections(out IEnumConnections ppEnum) {
      throw new NotSupportedException();
    }

    /// <summary>
    /// Disposes the event provider, as the runtime does when a COM object is released.
    /// </summary>
    public void Dispose() {
      ((IDisposable)events).Dispose();
    }
  }

  /// <summary>
  /// The licence dialog without a window: it shows nothing and finds no licence to import.
  /// </summary>
  public sealed class LicenseDialogComponent : LicenseDialog {
    public List<ClientApp> Applications { get; } = new List<ClientApp>();

    public void AddApplication(ClientApp pApp) {
      if (!Applications.Contains(pApp)) Applications.Add(pApp);
    }

    public void RemoveApplication(ClientApp pApp) {
      Applications.Remove(pApp);
    }

    public void LoadRegisteredApplications() {
      foreach (var app in ClientAppComponent.RegisteredApplications) AddApplication(app);
    }

    public int ShowModal(IntPtr hParentWindow) {
      foreach (var app in Applications) {
        object buffer = null;
        app.CheckLicense(ref buffer);
      }
      return (int)LICENSE_RESULT.LIC_INVALID;
    }

    public void ImportLicenseFile(IntPtr hParentWindow, string pszLicenseFile, bool bSilent) {
      foreach (var app in Applications) {
        (app as ClientAppComponent)?.RaiseLicenseChanged(pszLicenseFile);
      }
    }
  }

  public enum ObserverState { Idle, Observing, Suspended, Killed }

  /// <summary>
  /// Keeps the applications it observes; each observation checks them and finds no licence.
  /// </summary>
  public sealed class LicenseObserverComponent : ILicenseObserver {
    public List<ClientApp> Applications { get; } = new List<ClientApp>();

    public ObserverState State { get; private set; }

    public void AddApplication(ClientApp pApp) {
      if (!Applications.Contains(pApp)) Applications.Add(pApp);
    }

    public void RemoveApplication(ClientApp pApp) {
      Applications.Remove(pApp);
    }

    public void KillObserver() {
      State = ObserverState.Killed;
      Applications.Clear();
    }

    public void SuspendObserver() {
      if (State == ObserverState.Observing) State = ObserverState.Suspended;
    }

    public void ResumeObserver() {
      if (State == ObserverState.Suspended) State = ObserverState.Observing;
    }

    public bool ObserveLicenses(int nTimeout, IntPtr hTargetWindow, int nMessageID) {
      if (State == ObserverState.Killed) return false;
      State = ObserverState.Observing;
      foreach (var app in Applications) {
        object buffer = null;
        app.CheckLicense(ref buffer);
      }
      return false;
    }
  }

  public sealed class SerialNumberLicense : ISerialNumberLicense {
    public string LicenseOwner { get; set; }
    public string SerialNumber { get; set; }
    public string Keycode { get; set; }
    public bool MD5Key { get { return false; } }
  }

  public sealed class NetworkLicense : INetworkLicense {
    public string ServerAddress { get; set; }
    public uint Timeout { get; set; }
    public string LicenseOptions { get; set; }
    public uint LicenseModel { get; set; }
  }

  public sealed class InternetLicense : IInternetLicense {
    public string InternetServer { get; set; }
    public string InternetUser { get; set; }
    public string InternetPasswd { get; set; }
    public string LicenseOptions { get; set; }
    public string InternetProxy { get; set; }
  }
}
