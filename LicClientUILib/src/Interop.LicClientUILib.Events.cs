/*
 * The coclass interfaces, the source interface and the events interface that
 * Interop.LicClientUILib.cs refers to, and the rest of _IClientAppEvents_EventProvider: the
 * events that subscribing with += and -= runs through its add_ and remove_ methods, and the
 * clean-up that Dispose calls.
 */
namespace LicClientUILib {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Coclass interface of ClientAppClass: the licence methods and the three events.
  /// </summary>
  [ComImport()]
  [Guid("EF8F425B-527F-4DA4-93C8-48C5AECE905F")]
  [CoClass(typeof(ClientAppClass))]
  public interface ClientApp : IClientApp, _IClientAppEvents_Event {
  }

  /// <summary>
  /// Coclass interface of LicenseDialogClass.
  /// </summary>
  [ComImport()]
  [Guid("C95BF3EE-FD19-41AC-AFA7-8D04FF155AC9")]
  [CoClass(typeof(LicenseDialogClass))]
  public interface LicenseDialog : ILicenseDialog {
  }

  /// <summary>
  /// Source interface the component calls on every advised sink.
  /// </summary>
  [ComImport()]
  [Guid("195457B1-353A-4225-B0D8-7E8140660F76")]
  [TypeLibType(TypeLibTypeFlags.FHidden)]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface _IClientAppEvents {
    [MethodImpl(MethodImplOptions.InternalCall)]
    void ValidateLicense([In] [MarshalAs(UnmanagedType.Interface)] ClientApp A_1, [In] [MarshalAs(UnmanagedType.BStr)] string A_2, [In] int A_3, [In] [Out] ref bool A_4);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void LicenseChanged([In] [MarshalAs(UnmanagedType.Interface)] ClientApp A_1, [In] [MarshalAs(UnmanagedType.BStr)] string A_2, [In] int A_3);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void LicenseLost([In] [MarshalAs(UnmanagedType.Interface)] ClientApp A_1);
  }

  /// <summary>
  /// Events interface; the runtime joins it to the component through the provider named here.
  /// </summary>
  [ComEventInterface(typeof(_IClientAppEvents), typeof(_IClientAppEvents_EventProvider))]
  [TypeLibType(TypeLibTypeFlags.FHidden)]
  [ComVisible(false)]
  public interface _IClientAppEvents_Event {
    event _IClientAppEvents_ValidateLicenseEventHandler ValidateLicense;
    event _IClientAppEvents_LicenseChangedEventHandler LicenseChanged;
    event _IClientAppEvents_LicenseLostEventHandler LicenseLost;
  }

  public partial class ClientAppClass {
    /// <summary>
    /// Extern like the other members: the runtime joins them to the component's events.
    /// </summary>
    public virtual extern event _IClientAppEvents_ValidateLicenseEventHandler ValidateLicense;
    public virtual extern event _IClientAppEvents_LicenseChangedEventHandler LicenseChanged;
    public virtual extern event _IClientAppEvents_LicenseLostEventHandler LicenseLost;
  }

  internal sealed partial class _IClientAppEvents_EventProvider {
    event _IClientAppEvents_ValidateLicenseEventHandler _IClientAppEvents_Event.ValidateLicense {
      add { add_ValidateLicense(value); }
      remove { remove_ValidateLicense(value); }
    }

    event _IClientAppEvents_LicenseChangedEventHandler _IClientAppEvents_Event.LicenseChanged {
      add { add_LicenseChanged(value); }
      remove { remove_LicenseChanged(value); }
    }

    event _IClientAppEvents_LicenseLostEventHandler _IClientAppEvents_Event.LicenseLost {
      add { add_LicenseLost(value); }
      remove { remove_LicenseLost(value); }
    }

    /// <summary>
    /// Unadvises every helper still in the list and releases the connection point; like a
    /// finalizer it never throws, so errors during the clean-up are swallowed.
    /// </summary>
    private void Finalize() {
      bool lockTaken = false;
      try {
        System.Threading.Monitor.Enter(this, ref lockTaken);
        if (m_ConnectionPoint != null) {
          foreach (_IClientAppEvents_SinkHelper sinkHelper in m_aEventSinkHelpers) {
            m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
          }
          System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
        }
      } catch (Exception) {
      } finally {
        m_ConnectionPoint = null;
        m_aEventSinkHelpers = null;
        if (lockTaken) System.Threading.Monitor.Exit(this);
      }
    }
  }
}
