/*
 * Declares the managed COM interop surface for a native licensing component: interfaces and
 * coclass wrappers for client applications, the licence dialog, a licence observer and serial,
 * network and internet licence settings, plus licence enums and event plumbing. Calls on
 * ClientAppClass and LicenseDialogClass are forwarded by the runtime to the created COM object,
 * with strings marshalled as BSTRs and window handles passed as IntPtr. Native events reach
 * managed code through _IClientAppEvents_EventProvider, which finds the component's connection
 * point, advises one _IClientAppEvents_SinkHelper per subscribed handler and keeps their cookies
 * in one shared list. Each sink helper then forwards ValidateLicense, LicenseChanged or
 * LicenseLost calls to the delegate it holds.
 */
namespace LicClientUILib {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;


  /// <summary>
  /// InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
  /// </summary>
  [ComImport()]
  [Guid("04EDC413-4E44-4DCC-BF1C-D76B9C91676F")]
  [TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ILicenseObserver {
    /// <summary>
    /// The argument is marshalled as a COM interface pointer, so a ClientAppClass instance can be
    /// passed directly.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void AddApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void RemoveApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    /// <summary>
    /// KillObserver, SuspendObserver and ResumeObserver take no arguments and return nothing, so a
    /// failure shows up only as a COMException raised from the failing HRESULT, because the
    /// interface does not preserve signatures.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void KillObserver();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void SuspendObserver();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void ResumeObserver();

    /// <summary>
    /// Takes a timeout, a target window handle and a message number; the bool result is the
    /// method's retval, and an error HRESULT is turned into an exception instead.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    bool ObserveLicenses([In] int nTimeout, [In] IntPtr hTargetWindow, [In] int nMessageID);
  }

  /// <summary>
  /// InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
  /// </summary>
  [ComImport()]
  [Guid("86EF30AF-E7B7-4FE7-8DFE-1D3593A3F506")]
  [TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ISerialNumberLicense {
    /// <summary>
    /// Getter and setter share one DispId, the usual pairing for a read-write COM property; values
    /// cross in both directions as BSTRs.
    /// </summary>
    string LicenseOwner {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678272)]
      get;
      [MethodImpl(MethodImplOptions.InternalCall)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678272)]
      set;
    }

    string SerialNumber {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678274)]
      get;
      [MethodImpl(MethodImplOptions.InternalCall)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678274)]
      set;
    }

    string Keycode {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678276)]
      get;
      [MethodImpl(MethodImplOptions.InternalCall)]
      [param: In]
      [param: MarshalAs(UnmanagedType.BStr)]
      [DispId(1610678276)]
      set;
    }

    /// <summary>
    /// Read-only: only a getter is declared, so code that assigns MD5Key does not compile.
    /// </summary>
    bool MD5Key {
      [MethodImpl(MethodImplOptions.InternalCall)]
      [DispId(1610678278)]
      get;
    }
  }

  /// <summary>
  /// UUID:{C95BF3EE-FD19-41AC-AFA7-8D04FF155AC9}
  /// </summary>
  [ComImport()]
  [Guid("C95BF3EE-FD19-41AC-AFA7-8D04FF155AC9")]
  [TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ILicenseDialog {
    /// <summary>
    /// Same add and remove pair as ILicenseObserver, taking ClientApp interface pointers.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void AddApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void RemoveApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void LoadRegisteredApplications();

    /// <summary>
    /// The parent window is passed as a raw handle and the int result comes straight from the
    /// component's retval.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    int ShowModal([In] IntPtr hParentWindow);

    /// <summary>
    /// The path crosses as a BSTR and bSilent is passed through unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void ImportLicenseFile([In] IntPtr hParentWindow, [In] [MarshalAs(UnmanagedType.BStr)] string pszLicenseFile, [In] bool bSilent);
  }

  /// <summary>
  /// UUID:{8B268177-B23D-4A5B-9D4D-34F39E62CC0C}
  /// </summary>
  /// <remarks>
  /// ClassInterface(ClassInterfaceType.None)
  /// ComSourceInterfaces(typeof(_IClientAppEvents))
  /// TypeLibType(TypeLibTypeFlags.FCanCreate)
  /// </remarks>
  [ComImport()]
  [Guid("8B268177-B23D-4A5B-9D4D-34F39E62CC0C")]
  [ClassInterface(ClassInterfaceType.None)]
  [ComSourceInterfaces("LicClientUILib._IClientAppEvents\0\0")]
  [TypeLibType(TypeLibTypeFlags.FCanCreate)]
  public partial class ClientAppClass : IClientApp, ClientApp, _IClientAppEvents_Event {

    /// <summary>
    /// Every member is an extern stub: because the class is ComImport, the runtime forwards each
    /// call to the matching method of the underlying COM object, and no managed body runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern bool IsActive();

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern bool IsRegistered();

    /// <summary>
    /// LicenseType is a plain int, so passing an enum value such as LICENSE_TYPE.TYPE_NETWORK needs
    /// an explicit cast.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern bool IsValid([In] [MarshalAs(UnmanagedType.BStr)] string Options, [In] int LicenseType);

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void Register();

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void Unregister();

    /// <summary>
    /// pBuffer is marshalled as a VARIANT in both directions, so the component can replace the
    /// object the caller passed in; read the variable again after the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void CheckLicense([In] [Out] [MarshalAs(UnmanagedType.Struct)] ref object pBuffer);

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void ReleaseLicense();

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern int ReportError([In] IntPtr hParentWindow, [In] bool bAutoRetry);

    /// <summary>
    /// Returns the raw IUnknown as object; casting it to a ComImport interface such as
    /// INetworkLicense makes the runtime query the COM object, and the cast throws
    /// InvalidCastException if the object does not support that interface.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    public virtual extern object SelectLicense(uint lLicenseType);

    /// <summary>
    /// lLicenseMask is unsigned, so an OR of int enum flags, for example TYPE_ANY (1 | 2 | 4 | 8 =
    /// 15), must be cast to uint.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void InstallLicense([In] IntPtr hWndParent, [In] uint lLicenseMask);
  }

  /// <summary>
  /// UUID:{EF8F425B-527F-4DA4-93C8-48C5AECE905F}
  /// </summary>
  [ComImport()]
  [Guid("EF8F425B-527F-4DA4-93C8-48C5AECE905F")]
  [TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IClientApp {
    /// <summary>
    /// Same members in the same order as ClientAppClass; for an IUnknown-based interface the
    /// declaration order fixes the vtable slots, so members must not be reordered or inserted.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    bool IsActive();

    [MethodImpl(MethodImplOptions.InternalCall)]
    bool IsRegistered();

    [MethodImpl(MethodImplOptions.InternalCall)]
    bool IsValid([In] [MarshalAs(UnmanagedType.BStr)] string Options, [In] int LicenseType);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void Register();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void Unregister();

    [MethodImpl(MethodImplOptions.InternalCall)]
    void CheckLicense([In] [Out] [MarshalAs(UnmanagedType.Struct)] ref object pBuffer);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void ReleaseLicense();

    [MethodImpl(MethodImplOptions.InternalCall)]
    int ReportError([In] IntPtr hParentWindow, [In] bool bAutoRetry);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.IUnknown)]
    object SelectLicense(uint lLicenseType);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void InstallLicense([In] IntPtr hWndParent, [In] uint lLicenseMask);
  }

  /// <summary>
  /// UUID:{7E7D6AFD-74E8-40DB-8757-D0CD7505A474}
  /// </summary>
  [ComImport()]
  [Guid("7E7D6AFD-74E8-40DB-8757-D0CD7505A474")]
  [TypeLibType(TypeLibTypeFlags.FCanCreate)]
  [ClassInterface(ClassInterfaceType.None)]
  public class LicenseDialogClass : ILicenseDialog, LicenseDialog {

    /// <summary>
    /// Extern stubs forwarded to the COM object, declared in the same order as ILicenseDialog.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void AddApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void RemoveApplication([In] [MarshalAs(UnmanagedType.Interface)] ClientApp pApp);

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void LoadRegisteredApplications();

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern int ShowModal([In] IntPtr hParentWindow);

    [MethodImpl(MethodImplOptions.InternalCall)]
    public virtual extern void ImportLicenseFile([In] IntPtr hParentWindow, [In] [MarshalAs(UnmanagedType.BStr)] string pszLicenseFile, [In] bool bSilent);
  }

  #region Named enum types
	/// <summary>
	/// BUFFER_SIZE is computed from the two members above it and evaluates to 128 - 11 = 117.
	/// </summary>
	public enum LICENSE_CONSTANTS: int {
		/// <summary>
		/// RSA_RESERVED = 11
		/// </summary>
		RSA_RESERVED = 11,

		/// <summary>
		/// RSA_MAX_SIZE = 128
		/// </summary>
		RSA_MAX_SIZE = 128,

		/// <summary>
		/// BUFFER_SIZE = RSA_MAX_SIZE - RSA_RESERVED
		/// </summary>
		BUFFER_SIZE = RSA_MAX_SIZE - RSA_RESERVED,
	}
	/// <summary>
	/// Definition for license models
	/// </summary>
	public enum LICENSE_MODEL: int {
		/// <summary>
		/// Unknown
		/// </summary>
		MODEL_NONE = 0,

		/// <summary>
		/// Floating license
		/// </summary>
		MODEL_FLOATING = 1,

		/// <summary>
		/// Node-locked license
		/// </summary>
		MODEL_NODELOCKED = 2,

		/// <summary>
		/// Single seat license
		/// </summary>
		MODEL_SINGLESEAT = 4,

		/// <summary>
		/// Training license
		/// </summary>
		MODEL_TRAINING = 8,

		/// <summary>
		/// Any license model
		/// </summary>
		MODEL_ALL = -1,
	}
	/// <summary>
	/// Possible license results
	/// </summary>
	public enum LICENSE_RESULT: int {
		/// <summary>
		/// Unknown state
		/// </summary>
		LIC_NONE = 0,

		/// <summary>
		/// License invalid
		/// </summary>
		LIC_INVALID = 1,

		/// <summary>
		/// License timeout
		/// </summary>
		LIC_TIMEOUT = 2,

		/// <summary>
		/// Valid license
		/// </summary>
		LIC_VALID = 3,
	}
	/// <summary>
	/// Definition of possible license share mechanisms
	/// </summary>
	public enum LICENSE_SHARE: int {
		/// <summary>
		/// Unknown
		/// </summary>
		LSM_NONE = 0,

		/// <summary>
		/// Share within the same session
		/// </summary>
		LSM_SESSION = 1,

		/// <summary>
		/// Share within the same process
		/// </summary>
		LSM_PROCESS = 2,

		/// <summary>
		/// Share by hash
		/// </summary>
		LSM_HASH = 3,
	}
	/// <summary>
	/// Definition for license types
	/// </summary>
	public enum LICENSE_TYPE: int {
		/// <summary>
		/// Unknown
		/// </summary>
		TYPE_NONE = 0,

		/// <summary>
		/// Serial number license
		/// </summary>
		TYPE_SIMPLE = 1,

		/// <summary>
		/// Network license
		/// </summary>
		TYPE_NETWORK = 2,

		/// <summary>
		/// Demo license
		/// </summary>
		TYPE_DEMO = 4,

		/// <summary>
		/// Internet license
		/// </summary>
		TYPE_INTERNET = 8,

		/// <summary>
		/// Any type
		/// </summary>
		TYPE_ANY = TYPE_SIMPLE | TYPE_NETWORK | TYPE_DEMO | TYPE_INTERNET,
	}
	#endregion

  #region Interop delegates
  #region _IClientAppEvents
  /// <summary>
  /// The ref bool lets a handler change the value that goes back to whoever raised ValidateLicense;
  /// the sink helper passes its own ref parameter straight through.
  /// </summary>
  public delegate void _IClientAppEvents_ValidateLicenseEventHandler(ClientApp A_1, string A_2, int A_3, ref bool A_4);

	/// <summary>
	/// Same first three parameters as the validate handler, but without the ref result.
	/// </summary>
	public delegate void _IClientAppEvents_LicenseChangedEventHandler(ClientApp A_1, string A_2, int A_3);

	/// <summary>
	/// Receives only the ClientApp the event concerns.
	/// </summary>
	public delegate void _IClientAppEvents_LicenseLostEventHandler(ClientApp A_1);
  #endregion
  #endregion

  #region Interop interfaces
  /// <summary>
  /// UUID:{5FE7D079-8AE2-4A9C-BD9A-1841D6CB751B}
  /// </summary>
  [ComImport]
	[Guid("5FE7D079-8AE2-4A9C-BD9A-1841D6CB751B")]
	[TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IInternetLicense {
		/// <summary>
		/// InternetServer, InternetUser, LicenseOptions and InternetProxy each pair a getter and a
		/// setter on one DispId.
		/// </summary>
		string InternetServer {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010000)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010000)]
			set;
		}

		string InternetUser {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010002)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010002)]
			set;
		}

		/// <summary>
		/// Write-only: only a setter is declared, so the password cannot be read back through this
		/// interface.
		/// </summary>
		string InternetPasswd {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010004)]
			set;
		}

		string LicenseOptions {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010005)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010005)]
			set;
		}

		string InternetProxy {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010007)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010007)]
			set;
		}
	}

  /// <summary>
  /// UUID:{8C03437C-0DB7-4217-B0E6-452CE04DFBB1}
  /// </summary>
  [ComImport]
	[Guid("8C03437C-0DB7-4217-B0E6-452CE04DFBB1")]
	[TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FOleAutomation)]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INetworkLicense {

		/// <summary>
		/// ServerAddress and LicenseOptions cross as BSTRs; Timeout and LicenseModel cross as
		/// unsigned integers.
		/// </summary>
		string ServerAddress {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010000)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010000)]
			set;
		}

		uint Timeout {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0x60010002)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[DispId(0x60010002)]
			set;
		}

		string LicenseOptions {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[return: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010004)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			[DispId(0x60010004)]
			set;
		}

		/// <summary>
		/// Assigning LICENSE_MODEL.MODEL_ALL (-1) here needs an unchecked conversion to uint, which
		/// yields 4294967295.
		/// </summary>
		uint LicenseModel {
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0x60010006)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[param: In]
			[DispId(0x60010006)]
			set;
		}
	}
	#endregion

  #region Interop event providers

  #region _IClientAppEvents
  /// <summary>
  /// Helper class for _IClientAppEvents implementation
  /// </summary>
  [ClassInterface(ClassInterfaceType.None)]
  [TypeLibType(TypeLibTypeFlags.FHidden)]
  public sealed class _IClientAppEvents_SinkHelper : _IClientAppEvents {

    /// <summary>
    /// The event provider sets at most one of the three delegate fields, since each add_ call
    /// creates a fresh helper; the other two stay null from the constructor.
    /// </summary>
    public _IClientAppEvents_ValidateLicenseEventHandler m_ValidateLicenseDelegate;

    public _IClientAppEvents_LicenseChangedEventHandler m_LicenseChangedDelegate;

    public _IClientAppEvents_LicenseLostEventHandler m_LicenseLostDelegate;

    /// <summary>
    /// Cookie returned by IConnectionPoint.Advise; the remove_ methods pass it to Unadvise to
    /// detach exactly this helper.
    /// </summary>
    public int m_dwCookie;

    /// <summary>
    /// Every advised helper receives all three events, so a helper holding another event's delegate
    /// sees null here and ignores the call. A_4 is passed by ref so the handler's assignment
    /// reaches the native caller; with no handler, A_4 keeps the value the caller supplied.
    /// </summary>
    public void ValidateLicense(ClientApp A_1, string A_2, int A_3, ref bool A_4) {
      if (m_ValidateLicenseDelegate != null) {
        m_ValidateLicenseDelegate(A_1, A_2, A_3, ref A_4);
        return;
      }
    }

    /// <summary>
    /// Ignored unless this helper was created for a LicenseChanged subscription.
    /// </summary>
    public void LicenseChanged(ClientApp A_1, string A_2, int A_3) {
      if (m_LicenseChangedDelegate != null) {
        m_LicenseChangedDelegate(A_1, A_2, A_3);
        return;
      }
    }

    /// <summary>
    /// Ignored unless this helper was created for a LicenseLost subscription.
    /// </summary>
    public void LicenseLost(ClientApp A_1) {
      if (m_LicenseLostDelegate != null) {
        m_LicenseLostDelegate(A_1);
        return;
      }
    }

    /// <summary>
    /// Internal, so only code in this assembly, such as the event provider, creates helpers.
    /// </summary>
    internal _IClientAppEvents_SinkHelper() {
      m_dwCookie = 0;
      m_ValidateLicenseDelegate = null;
      m_LicenseChangedDelegate = null;
      m_LicenseLostDelegate = null;
    }
  }

  /// <summary>
  /// Event provider class for _IClientAppEvents
  /// </summary>
  internal sealed partial class _IClientAppEvents_EventProvider : _IClientAppEvents_Event, IDisposable {
    /// <summary>
    /// A WeakReference does not keep the COM container alive; Init reads Target and needs the
    /// container to still exist when a handler is added.
    /// </summary>
    private WeakReference m_wkConnectionPointContainer;

    /// <summary>
    /// One list holds the advised helpers for all three events; it is null before Init and again
    /// after the last handler is removed.
    /// </summary>
    private System.Collections.ArrayList m_aEventSinkHelpers;

    /// <summary>
    /// Null both before the first subscription and after the last removal; the add_ methods test it
    /// to decide whether Init must run.
    /// </summary>
    private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

    /// <summary>
    /// Runs only under the provider's lock, called from an add_ method when no connection point is
    /// held.
    /// </summary>
    private void Init() {
      System.Runtime.InteropServices.ComTypes.IConnectionPoint connectionPoint = null;

      // FindConnectionPoint throws if the container does not offer a connection point for this
      // events interface, and the exception leaves both fields unchanged.
      var eventsGuid = typeof(_IClientAppEvents).GUID;
      ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)m_wkConnectionPointContainer.Target).FindConnectionPoint(ref eventsGuid, out connectionPoint);
      m_ConnectionPoint = connectionPoint;
      // A fresh list is created each time Init runs, so helpers from an earlier connection never
      // carry over.
      m_aEventSinkHelpers = new System.Collections.ArrayList();
    }

    /// <summary>
    /// Each call advises a new helper, so adding the same delegate twice produces two helpers and
    /// two cookies, and the handler then runs twice per event.
    /// </summary>
    public void add_ValidateLicense(_IClientAppEvents_ValidateLicenseEventHandler A_1) {
      _IClientAppEvents_SinkHelper sinkHelper = null;
      int cookie;
      bool lockTaken = false;
      try {
        // lockTaken is set only once the lock is actually held, so the finally block never exits a
        // lock it did not enter.
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_ConnectionPoint == null) {
          Init();
        }
        sinkHelper = new _IClientAppEvents_SinkHelper();

        cookie = 0;
        // Advise happens before the delegate is stored, so an event fired in between reaches a
        // helper whose delegate is still null and is dropped; if Advise throws, the helper is
        // never added to the list.
        m_ConnectionPoint.Advise(sinkHelper, out cookie);
        sinkHelper.m_dwCookie = cookie;
        sinkHelper.m_ValidateLicenseDelegate = A_1;
        m_aEventSinkHelpers.Add(sinkHelper);
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Scans from the front and removes only the first helper whose delegate equals A_1, so a
    /// handler added twice needs two removals; an unknown handler, or a call while no list exists,
    /// changes nothing.
    /// </summary>
    public void remove_ValidateLicense(_IClientAppEvents_ValidateLicenseEventHandler A_1) {
      int count;
      int index;
      _IClientAppEvents_SinkHelper sinkHelper;
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_aEventSinkHelpers != null) {
          // count is taken before RemoveAt, so it still includes the helper being removed.
          count = m_aEventSinkHelpers.Count;
          index = 0;
          while (index < count) {
            sinkHelper = (_IClientAppEvents_SinkHelper)m_aEventSinkHelpers[index];
            if (sinkHelper.m_ValidateLicenseDelegate != null && sinkHelper.m_ValidateLicenseDelegate.Equals(A_1)) {
              m_aEventSinkHelpers.RemoveAt(index);
              m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
              // Because the list is shared, count covers handlers of all three events: with one
              // LicenseLost handler and this one, count is 2 and the connection point stays open.
              // Only when count is 1 is it released and both fields reset, so the next add_ call
              // runs Init again.
              if (count > 1) break;
              System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
              m_ConnectionPoint = null;
              m_aEventSinkHelpers = null;
              break;
            }
            index = index + 1;
          }
        }
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Same steps as add_ValidateLicense, storing the delegate in m_LicenseChangedDelegate instead.
    /// </summary>
    public void add_LicenseChanged(_IClientAppEvents_LicenseChangedEventHandler A_1) {
      _IClientAppEvents_SinkHelper sinkHelper = null;
      int cookie;
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_ConnectionPoint == null) {
          Init();
        }
        sinkHelper = new _IClientAppEvents_SinkHelper();

        cookie = 0;
        m_ConnectionPoint.Advise(sinkHelper, out cookie);
        sinkHelper.m_dwCookie = cookie;
        sinkHelper.m_LicenseChangedDelegate = A_1;
        m_aEventSinkHelpers.Add(sinkHelper);
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Same search and teardown as remove_ValidateLicense, matching on m_LicenseChangedDelegate;
    /// the shared count means the connection survives while any event still has a handler.
    /// </summary>
    public void remove_LicenseChanged(_IClientAppEvents_LicenseChangedEventHandler A_1) {
      int count;
      int index;
      _IClientAppEvents_SinkHelper sinkHelper;
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_aEventSinkHelpers != null) {
          count = m_aEventSinkHelpers.Count;
          index = 0;
          while (index < count) {
            sinkHelper = (_IClientAppEvents_SinkHelper)m_aEventSinkHelpers[index];
            if (sinkHelper.m_LicenseChangedDelegate != null && sinkHelper.m_LicenseChangedDelegate.Equals(A_1)) {
              m_aEventSinkHelpers.RemoveAt(index);
              m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
              if (count > 1) break;
              System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
              m_ConnectionPoint = null;
              m_aEventSinkHelpers = null;
              break;
            }
            index = index + 1;
          }
        }
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Same steps as add_ValidateLicense, storing the delegate in m_LicenseLostDelegate instead.
    /// </summary>
    public void add_LicenseLost(_IClientAppEvents_LicenseLostEventHandler A_1) {
      _IClientAppEvents_SinkHelper sinkHelper = null;
      int cookie;
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_ConnectionPoint == null) {
          Init();
        }
        sinkHelper = new _IClientAppEvents_SinkHelper();

        cookie = 0;
        m_ConnectionPoint.Advise(sinkHelper, out cookie);
        sinkHelper.m_dwCookie = cookie;
        sinkHelper.m_LicenseLostDelegate = A_1;
        m_aEventSinkHelpers.Add(sinkHelper);
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// Same search and teardown as remove_ValidateLicense, matching on m_LicenseLostDelegate.
    /// </summary>
    public void remove_LicenseLost(_IClientAppEvents_LicenseLostEventHandler A_1) {
      int count;
      int index;
      _IClientAppEvents_SinkHelper sinkHelper;
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_aEventSinkHelpers != null) {
          count = m_aEventSinkHelpers.Count;
          index = 0;
          while (index < count) {
            sinkHelper = (_IClientAppEvents_SinkHelper)m_aEventSinkHelpers[index];
            if (sinkHelper.m_LicenseLostDelegate != null && sinkHelper.m_LicenseLostDelegate.Equals(A_1)) {
              m_aEventSinkHelpers.RemoveAt(index);
              m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
              if (count > 1) break;
              System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
              m_ConnectionPoint = null;
              m_aEventSinkHelpers = null;
              break;
            }
            index = index + 1;
          }
        }
      } finally {
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }

    /// <summary>
    /// The cast throws InvalidCastException if A_1 does not expose IConnectionPointContainer; no
    /// connection point is looked up until the first handler is added.
    /// </summary>
    public _IClientAppEvents_EventProvider(object A_1) {
      m_wkConnectionPointContainer = new WeakReference((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)A_1);
    }

    /// <summary>
    /// Runs the finalizer's work immediately, then tells the garbage collector not to finalize this
    /// object again.
    /// </summary>
    public void Dispose() {
      Finalize();
      GC.SuppressFinalize(this);
    }
  }
  #endregion
  #endregion
}
