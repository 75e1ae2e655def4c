/*
 * Gives the managed side names for native C++ types and for Module1's share of the C++ runtime
 * state. Each native type is an empty struct or enum, so code can hold and pass typed pointers to
 * it without knowing its layout. Each static field of Module1 carries FixedAddressValueType, which
 * keeps its storage at one unmoving address so native code and raw pointers can refer to it. Each
 * method is extern with PreserveSig, so its signature crosses the boundary as written with no
 * HRESULT-to-exception rewriting, and SuppressUnmanagedCodeSecurity drops the security stack walk
 * on each call.
 */
using System.Runtime.CompilerServices;
using System.Security;

// The native C++ types that Module1 sees only as pointers or plain values, and the C++ runtime's
// own state and routines that it reads. They are declarations only: the native side owns them.

internal struct SC_HANDLE__ { }
internal struct _SP_DEVINFO_DATA { }
internal struct HWND__ { }
internal struct _GUID { }
internal struct HINSTANCE__ { }
internal struct __std_exception_data { }
internal struct HCMNOTIFICATION__ { }
internal struct DPI_AWARENESS_CONTEXT__ { }
internal struct _s__ThrowInfo { }
internal struct _SERVICE_STATUS { }
internal struct _SECURITY_ATTRIBUTES { }
internal struct _QUERY_SERVICE_CONFIGW { }
internal struct _EXCEPTION_POINTERS { }
internal struct _CM_NOTIFY_EVENT_DATA { }
internal enum _CM_NOTIFY_ACTION { }
internal struct NativeBlock { }
/// <summary>
/// Eight bytes that hold a GCHandle as a raw integer.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
internal struct NativeBlock8 { }
internal struct NativeAllocator { }
/// <summary>
/// Starts with the NativeBlock8 that holds its message handle.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size = 8)]
internal struct LanguageSupport { }
internal class ThisModule { }
/// <summary>
/// NotStarted has the value 0, so a Progress field that was never set reads as NotStarted.
/// </summary>
internal enum Progress { NotStarted }
/// <summary>
/// uninitialized is 0, which is also what __scrt_current_native_startup_state holds before anything
/// writes it.
/// </summary>
internal enum __scrt_native_startup_state { uninitialized }

namespace std
{
    internal struct NativeBaseType { }
}

internal partial class Module1
{
    [FixedAddressValueType]
    internal static bool applicationHostStarted;

    [FixedAddressValueType]
    internal static bool dr;

    [FixedAddressValueType]
    internal static bool dx;

    [FixedAddressValueType]
    internal static bool du;

    [FixedAddressValueType]
    internal static bool uninitializationNeeded;

    [FixedAddressValueType]
    internal static int initializedDomainCount;

    /// <summary>
    /// Points at a slot that holds a parameterless function pointer; together with __onexitend_m it
    /// can bound a run of such slots, walked from one to the other.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_m;

    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_m;

    [FixedAddressValueType]
    internal static ulong __exit_list_size_m;

    [FixedAddressValueType]
    internal static uint __scrt_native_dllmain_reason;

    [FixedAddressValueType]
    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern bool hk();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern bool hl();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ho();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void ic(LanguageSupport* p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ig();

    /// <summary>
    /// Works in object, so any managed value can go in; getStoredValue hands it back as object, and
    /// callers must cast it to use it as its own type.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void setStoredValue(object p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern object getStoredValue();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void clearStoredValue();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void throwBadArrayNewLength();

    /// <summary>
    /// Takes the byte count as a 64-bit value and returns an untyped pointer, so the caller must
    /// cast it and stay within the size it asked for.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* allocateLarge(ulong p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _exit_callback();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _app_exit_callback();
}
