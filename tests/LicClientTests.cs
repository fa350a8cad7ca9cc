using System;
using LicClientComponent;
using LicClientUILib;
using Xunit;

public class LicClientTests
{
    [Fact]
    public void CheckRefusesAndEventsReachHandlersThroughProvider()
    {
        ClientApp app = new ClientAppComponent("Test");
        int lost = 0, changed = 0, validated = 0;
        _IClientAppEvents_LicenseLostEventHandler onLost = a => lost++;
        app.LicenseLost += onLost;
        app.LicenseChanged += (a, s, r) => changed++;
        // The handler sets valid to true, yet IsValid below still returns false.
        app.ValidateLicense += (ClientApp a, string o, int t, ref bool valid) => { validated++; valid = true; };

        object buffer = null;
        app.CheckLicense(ref buffer);
        app.Register();

        Assert.False(app.IsValid("", (int)LICENSE_TYPE.TYPE_ANY));
        Assert.False(app.IsActive());
        Assert.Equal((int)LICENSE_RESULT.LIC_INVALID, buffer);
        Assert.Equal((int)LICENSE_RESULT.LIC_INVALID, app.ReportError(IntPtr.Zero, true));
        // Each counter reaches 1: CheckLicense raises LicenseLost, Register raises LicenseChanged
        // and IsValid raises ValidateLicense.
        Assert.Equal((1, 1, 1), (lost, changed, validated));
    }

    [Fact]
    public void SameHandlerTwiceRunsTwiceAndNeedsTwoRemovals()
    {
        ClientApp app = new ClientAppComponent("Test");
        int lost = 0;
        _IClientAppEvents_LicenseLostEventHandler onLost = a => lost++;
        app.LicenseChanged += (a, s, r) => { };
        app.LicenseLost += onLost;
        app.LicenseLost += onLost;
        // A new lambda was never added, so removing it takes nothing away.
        app.LicenseLost -= a => { };
        object buffer = null;
        app.CheckLicense(ref buffer);
        // The same delegate added twice runs twice, and each removal drops only one of the two.
        Assert.Equal(2, lost);

        app.LicenseLost -= onLost;
        app.CheckLicense(ref buffer);
        Assert.Equal(3, lost);
        app.LicenseLost -= onLost;
        app.CheckLicense(ref buffer);
        Assert.Equal(3, lost);
    }

    [Fact]
    public void DisposeUnadvisesEveryHandler()
    {
        var component = new ClientAppComponent("Test");
        ClientApp app = component;
        int lost = 0;
        app.LicenseLost += a => lost++;
        app.LicenseChanged += (a, s, r) => lost++;
        // Disposing the provider unadvises every sink, so neither CheckLicense nor Register below
        // reaches a handler.
        component.Dispose();
        object buffer = null;
        app.CheckLicense(ref buffer);
        app.Register();
        Assert.Equal(0, lost);
    }

    [Fact]
    public void DialogAndObserverFindNoLicence()
    {
        ClientApp app = new ClientAppComponent("Test");
        int lost = 0, changed = 0;
        app.LicenseLost += a => lost++;
        app.LicenseChanged += (a, s, r) => changed++;
        app.Register();

        LicenseDialog dialog = new LicenseDialogComponent();
        // Register put app in the static registered list, so the dialog loads it from there.
        dialog.LoadRegisteredApplications();
        Assert.Equal((int)LICENSE_RESULT.LIC_INVALID, dialog.ShowModal(IntPtr.Zero));
        dialog.ImportLicenseFile(IntPtr.Zero, "licence.lic", true);
        Assert.False(app.IsValid("", (int)LICENSE_TYPE.TYPE_SIMPLE));

        var observer = new LicenseObserverComponent();
        observer.AddApplication(app);
        // Returns false while setting the state to Observing, which lets the suspend below
        // succeed.
        Assert.False(observer.ObserveLicenses(10, IntPtr.Zero, 0));
        observer.SuspendObserver();
        Assert.Equal(ObserverState.Suspended, observer.State);
        observer.KillObserver();
        Assert.Empty(observer.Applications);
        // lost counts one check each from ShowModal and ObserveLicenses, and changed counts
        // Register and the import.
        Assert.Equal((2, 2), (lost, changed));
        // Takes app off the static list that all tests share.
        app.Unregister();
    }

    [Fact]
    public void SettingsObjectsKeepTheirValues()
    {
        ClientApp app = new ClientAppComponent("Test");
        ((ISerialNumberLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_SIMPLE)).SerialNumber = "1";
        ((INetworkLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_NETWORK)).Timeout = 5;
        ((IInternetLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_INTERNET)).InternetServer = "localhost";
        // SelectLicense keeps one object per licence type, so a value set earlier is read back.
        Assert.Equal("1", ((ISerialNumberLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_SIMPLE)).SerialNumber);
        Assert.Equal(5u, ((INetworkLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_NETWORK)).Timeout);
        Assert.Equal("localhost", ((IInternetLicense)app.SelectLicense((uint)LICENSE_TYPE.TYPE_INTERNET)).InternetServer);
        Assert.False(app.IsValid("", (int)LICENSE_TYPE.TYPE_NETWORK));
    }
}
