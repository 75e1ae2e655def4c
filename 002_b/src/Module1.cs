/*
 * Hosts a WPF application on its own STA thread, passes plug-in load, delivery and unload requests
 * from native callers to PluginManager, and handles device-change callbacks by resetting the
 * hardware monitor. The plug-in entries check applicationHostStarted, which startApplicationHost
 * sets and stopApplicationHost clears, and they turn null arguments and exceptions into numeric
 * statuses. The rest is module load and unload plumbing. initializeLanguageSupport keeps its
 * current failure message in a GCHandle held in native memory and counts loaded domains in
 * initializedDomainCount. onDomainUnload or cleanupAfterFailure lowers that count again and runs
 * shared teardown only when it reaches zero. A reference count guards a stored object, and the
 * exit-callback lists are set up in unmanaged memory.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CrtImplementationDetails;
using std;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by the first onDomainUnload to win Interlocked.Exchange, so later unload events
    /// skip teardown. Like every field here, it is marked FixedAddressValueType, which keeps the
    /// static at one fixed address so native pointers to it stay valid.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadGuard;

    [FixedAddressValueType]
    internal static Progress primaryProgress;

    [FixedAddressValueType]
    internal static Progress secondaryProgress;

    /// <summary>
    /// onDomainUnload does nothing while this is 0; resetUnloadRegistered puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int unloadRegistered;

    [FixedAddressValueType]
    internal static bool isInitialized;

    /// <summary>
    /// Each Progress field here is put back to Progress.NotStarted by its matching reset method.
    /// </summary>
    [FixedAddressValueType]
    internal static Progress startupProgress;

    [FixedAddressValueType]
    internal static Progress shutdownProgress;

    /// <summary>
    /// Counts acquireReference calls against releaseReference calls; addReference restarts it at 0
    /// whenever no stored value exists.
    /// </summary>
    [FixedAddressValueType]
    internal static int initRefCount;

    /// <summary>
    /// Raw GCHandle value read by getStoredHandle; null means no handle, and storeValue clears it
    /// before storing anew.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static void* storedValuePointer;

    /// <summary>
    /// Points one past the last used slot of the app-domain exit list; it starts equal to
    /// __onexitbegin_app_domain, meaning the list is empty.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// Capacity of the app-domain exit list in entries, set to 32 when its 256-byte block is
    /// allocated.
    /// </summary>
    [FixedAddressValueType]
    internal static ulong __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list, stored in the form EncodePointer returns, so
    /// DecodePointer must be applied before it is dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal unsafe static delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Reverses EncodePointer; the exit-list heads in this class are kept encoded.
    /// </summary>
    [DllImport("KERNEL32.dll")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public unsafe static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll")]
    [SecurityCritical]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public unsafe static extern void* EncodePointer(void* _Ptr);

    [DllImport("user32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern DPI_AWARENESS_CONTEXT__* SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT__* p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* __std_search_2(void* p0, void* p1, void* p2, ulong p3);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* allocateMemory(ulong p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void freeMemory(void* p0);

    [DllImport("cfgmgr32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern uint CM_Unregister_Notification(HCMNOTIFICATION__* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern HINSTANCE__* GetModuleHandleW(char* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int CloseHandle(void* p0);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* CreateFileW(char* p0, uint p1, uint p2, _SECURITY_ATTRIBUTES* p3, uint p4, uint p5, void* p6);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int CloseServiceHandle(SC_HANDLE__* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int DeleteService(SC_HANDLE__* p0);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int ControlService(SC_HANDLE__* p0, uint p1, _SERVICE_STATUS* p2);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int QueryServiceConfigW(SC_HANDLE__* p0, _QUERY_SERVICE_CONFIGW* p1, uint p2, uint* p3);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern SC_HANDLE__* OpenServiceW(SC_HANDLE__* p0, char* p1, uint p2);

    [DllImport("advapi32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern SC_HANDLE__* OpenSCManagerW(char* p0, char* p1, uint p2);

    [DllImport("newdev.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int DiUninstallDevice(HWND__* p0, void* p1, _SP_DEVINFO_DATA* p2, uint p3, int* p4);

    /// <summary>
    /// Case-insensitive comparison of two null-terminated UTF-16 strings.
    /// </summary>
    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int _wcsicmp(char* p0, char* p1);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiGetDeviceRegistryPropertyW(void* p0, _SP_DEVINFO_DATA* p1, uint p2, uint* p3, byte* p4, uint p5, uint* p6);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiEnumDeviceInfo(void* p0, uint p1, _SP_DEVINFO_DATA* p2);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* SetupDiGetClassDevsW(_GUID* p0, char* p1, HWND__* p2, uint p3);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiDestroyDeviceInfoList(void* p0);

    [DllImport("newdev.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int UpdateDriverForPlugAndPlayDevicesW(HWND__* p0, char* p1, char* p2, uint p3, int* p4);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiCallClassInstaller(uint p0, void* p1, _SP_DEVINFO_DATA* p2);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiSetDeviceRegistryPropertyW(void* p0, _SP_DEVINFO_DATA* p1, uint p2, byte* p3, uint p4);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiCreateDeviceInfoW(void* p0, char* p1, _GUID* p2, char* p3, HWND__* p4, uint p5, _SP_DEVINFO_DATA* p6);

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* SetupDiCreateDeviceInfoList(_GUID* p0, HWND__* p1);

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern uint GetLastError();

    [DllImport("setupapi.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int SetupDiGetINFClassW(char* p0, _GUID* p1, char* p2, uint p3, uint* p4);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern ulong __std_mismatch_2(void* p0, void* p1, ulong p2);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void jg(sbyte* p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* memmove(void* p0, void* p1, ulong p2);

    [DllImport("msvcp140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void jh(sbyte* p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* @new(ulong p0);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void freeMemory(void* p0, ulong p1);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_destroy(__std_exception_data* p0);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void _invoke_watson(char* p0, char* p1, char* p2, uint p3, ulong p4);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void delete(void* p0, ulong p1);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern void* _getFiberPtrId();

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("vcruntime140.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [SuppressUnmanagedCodeSecurity]
    internal unsafe static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Starts the host thread and blocks until it reports readiness; returns 0 on success, 1247 if
    /// a host thread already exists, and 575 if startup recorded an exception.
    /// </summary>
    internal static uint startApplicationHost()
    {
        if (ApplicationHostManaged.thread != null)
        {
            return 1247u;
        }

        // The old exception is cleared first, so a failure left over from an earlier start isn't
        // read as this start's result.
        ApplicationHostManaged.exception = null;
        ApplicationHostManaged.initializedEvent = new ManualResetEventSlim();
        ApplicationHostManaged.thread = new Thread(ApplicationHostManaged.run);
        ApplicationHostManaged.thread.Name = "SyravanCliApplication";
        ApplicationHostManaged.thread.SetApartmentState(ApartmentState.STA);
        ApplicationHostManaged.thread.Start();
        // Wait returns only once initializedEvent is set, so the host thread must set it on both
        // its success and failure paths or this call never returns.
        ApplicationHostManaged.initializedEvent.Wait();
        // A non-null exception after the wait means the thread failed during startup; the thread
        // is joined and all host state is cleared so a later start can try again.
        if (ApplicationHostManaged.exception != null)
        {
            ApplicationHostManaged.thread.Join();
            ApplicationHostManaged.initializedEvent?.Dispose();
            ApplicationHostManaged.initializedEvent = null;
            ApplicationHostManaged.thread = null;
            return 575u;
        }

        // Plug-ins need the WPF application, so the plug-in entries answer only from here until
        // stopApplicationHost.
        applicationHostStarted = true;
        return 0u;
    }

    /// <summary>
    /// Shuts the host down and waits for its thread to end; returns 21 when no host thread exists
    /// and 0 otherwise.
    /// </summary>
    internal static uint stopApplicationHost()
    {
        if (ApplicationHostManaged.thread == null)
        {
            return 21u;
        }

        // Cleared before shutdown begins, so plug-in calls arriving during teardown are refused
        // instead of reaching a closing application.
        applicationHostStarted = false;
        if (ApplicationHostManaged.application != null)
        {
            // Shutdown is posted to the application's dispatcher because the application belongs
            // to the host thread; BeginInvoke returns at once, and the Join below waits for that
            // thread to finish.
            ApplicationHostManaged.application.Dispatcher.BeginInvoke((Action)delegate
            {
                ApplicationHostManaged.shutdown();
            });
        }

        // When no application exists, nothing is posted and Join waits for the thread to end by
        // itself.
        ApplicationHostManaged.thread.Join();
        ApplicationHostManaged.initializedEvent?.Dispose();
        ApplicationHostManaged.initializedEvent = null;
        ApplicationHostManaged.thread = null;
        return 0u;
    }

    /// <summary>
    /// Device-change callback: only action values 0 and 1 reset the hardware monitor, every other
    /// action is ignored, and the return value is always 0.
    /// </summary>
    internal unsafe static uint onDeviceNotification(HCMNOTIFICATION__* hNotify, void* context, _CM_NOTIFY_ACTION action, _CM_NOTIFY_EVENT_DATA* eventData, uint EventDataSize)
    {
        if ((int)action == 0 || (int)action == 1)
        {
            HardwareMonitorGlobal.hardwareMonitor.reset();
        }

        return 0u;
    }

    /// <summary>
    /// _Count is in chars, so the byte count is doubled; for example, 5 chars move 10 bytes.
    /// memmove allows the two ranges to overlap, and the destination pointer is returned.
    /// </summary>
    internal unsafe static char* copyChars(char* _First1, char* _First2, ulong _Count)
    {
        memmove(_First1, _First2, _Count * 2);
        return _First1;
    }

    /// <summary>
    /// The allocator argument t isn't read; the size alone chooses between a null result,
    /// allocateLarge and new.
    /// </summary>
    internal unsafe static char* allocateChars(NativeAllocator* t, ulong _Count)
    {
        // Counts above long.MaxValue would overflow when doubled, so they go to
        // throwBadArrayNewLength before any multiply.
        if (_Count > long.MaxValue)
        {
            throwBadArrayNewLength();
        }

        // Example: 2048 chars give 4096 bytes, which takes the allocateLarge path; 2047 chars give
        // 4094 bytes and use new.
        ulong byteCount = _Count * 2;
        void* block;
        if (byteCount == 0)
        {
            block = null;
        }
        else if (byteCount >= 4096)
        {
            block = allocateLarge(byteCount);
        }
        else
        {
            block = @new(byteCount);
        }

        return (char*)block;
    }

    /// <summary>
    /// Allocates one char more than the requested capacity and then restores *_Capacity; for
    /// example, a capacity of 7 allocates 8 chars (16 bytes) and leaves 7 in *_Capacity.
    /// </summary>
    internal unsafe static char* allocateForCapacity(NativeAllocator* _Al, ulong* _Capacity)
    {
        *_Capacity += 1;
        char* result = allocateChars(_Al, *_Capacity);
        *_Capacity -= 1;
        return result;
    }

    /// <summary>
    /// Empty: this type needs no teardown, so calling it has no effect.
    /// </summary>
    internal unsafe static void destroyBaseType(std.NativeBaseType* t)
    {
    }

    /// <summary>
    /// Empty: this block needs no teardown, so calling it has no effect.
    /// </summary>
    internal unsafe static void destroyBlock(NativeBlock* t)
    {
    }

    /// <summary>
    /// Returns 21 before the host starts, 87 for a null name or path, 31 if PluginManager throws,
    /// and otherwise PluginManager.load's own status.
    /// </summary>
    internal unsafe static uint pluginLoad(char* pluginName, char* dllPath, nint onDelivered)
    {
        if (!applicationHostStarted)
        {
            return 21u;
        }

        if (pluginName == null || dllPath == null)
        {
            return 87u;
        }

        try
        {
            // Both arguments are read as null-terminated UTF-16 and copied into managed strings;
            // onDelivered is passed through unchanged.
            return PluginManager.load(new string(pluginName), new string(dllPath), onDelivered);
        }
        catch (Exception)
        {
            return 31u;
        }
    }

    internal unsafe static uint pluginDeliver(char* pluginName, uint messageId, byte* data, uint dataSize)
    {
        // When applicationHostStarted is false, delivery and unload return a nonzero status before
        // touching the plugin manager.
        if (!applicationHostStarted)
        {
            return 21u;
        }

        // A null data pointer is accepted only with a size of 0; sizes above int.MaxValue are
        // rejected because Marshal.Copy takes an int length.
        if (pluginName == null || (data == null && dataSize != 0) || dataSize > int.MaxValue)
        {
            return 87u;
        }

        try
        {
            // The bytes are copied into a managed array, so PluginManager doesn't hold the
            // caller's buffer after this returns. For example, dataSize 0 gives an empty array and
            // skips the copy.
            byte[] array = new byte[dataSize];
            if (dataSize > 0)
            {
                Marshal.Copy(new IntPtr(data), array, 0, (int)dataSize);
            }

            return PluginManager.deliver(new string(pluginName), messageId, array);
        }
        catch (Exception)
        {
            return 31u;
        }
    }

    /// <summary>
    /// Same status scheme as pluginLoad: 21 before the host starts, 87 for a null name, 31 on an
    /// exception, and otherwise PluginManager.unload's status.
    /// </summary>
    internal unsafe static uint pluginUnload(char* pluginName)
    {
        if (!applicationHostStarted)
        {
            return 21u;
        }

        if (pluginName == null)
        {
            return 87u;
        }

        try
        {
            return PluginManager.unload(new string(pluginName));
        }
        catch (Exception)
        {
            return 31u;
        }
    }

    /// <summary>
    /// This entry has no applicationHostStarted check, unlike pluginDeliver and pluginUnload.
    /// </summary>
    internal static uint pluginUnloadAll()
    {
        try
        {
            return PluginManager.unloadAll();
        }
        catch (Exception)
        {
            return 31u;
        }
    }

    /// <summary>
    /// Raised when cleanup after a failed load throws again; both the first exception and the one
    /// from cleanup are kept in the new exception.
    /// </summary>
    internal static void throwNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void throwModuleLoadException(string errorMessage)
    {
        throw new ModuleLoadException(errorMessage);
    }

    internal static void throwModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the module uninitializer; initializeUninitializer uses it to hook
    /// onDomainUnload.
    /// </summary>
    internal static void registerModuleUninitializer(EventHandler handler)
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Returns false when __scrt_native_dllmain_reason is 0 or 1, and true for any other value.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        switch (__scrt_native_dllmain_reason)
        {
            case 0u:
            case 1u:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Always returns 0; the cookie isn't read.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static int doNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// True when hk() holds and dr is false, or when hl() holds, dx is false and native startup is
    /// still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool needsInitialization()
    {
        return (hk() && !dr) || (hl() && !dx && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool needsUninitialization()
    {
        return uninitializationNeeded;
    }

    internal static void resetUnloadRegistered()
    {
        unloadRegistered = 0;
    }

    internal static void resetUnloadGuard()
    {
        unloadGuard = 0;
    }

    internal static void resetInitialized()
    {
        isInitialized = false;
    }

    internal static void resetStartupProgress()
    {
        startupProgress = Progress.NotStarted;
    }

    internal static void resetPrimaryProgress()
    {
        primaryProgress = Progress.NotStarted;
    }

    internal static void resetShutdownProgress()
    {
        shutdownProgress = Progress.NotStarted;
    }

    internal static void resetSecondaryProgress()
    {
        secondaryProgress = Progress.NotStarted;
    }

    /// <summary>
    /// The message goes into the shared handle before ho runs, so a handler that reads the handle
    /// afterwards, as initializeLanguageSupport's catch blocks do, reports this step.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static void initializeDefaultAppDomain(LanguageSupport* t)
    {
        setString((NativeBlock8*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        ho();
    }

    /// <summary>
    /// Records this step's failure message before registering onDomainUnload for unload events.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void initializeUninitializer(LanguageSupport* t)
    {
        setString((NativeBlock8*)t, "The C++ module failed to load during registration for the unload events.\n");
        registerModuleUninitializer(onDomainUnload);
    }

    [SecurityCritical]
    internal static void runAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback, then calls _cexit only if du is set; du is cleared right after, so
    /// _cexit runs at most once per set. dr and dx are cleared in every case, and the result is
    /// always 0.
    /// </summary>
    [SecurityCritical]
    internal unsafe static int uninitializeNative(void* cookie)
    {
        _exit_callback();
        dr = false;
        if (du)
        {
            _cexit();
            // Native startup goes back to uninitialized, so the third clause of
            // needsInitialization can hold again.
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            du = false;
        }

        dx = false;
        return 0;
    }

    /// <summary>
    /// Handler for unload events; it does its work only once unloadRegistered is nonzero, and only
    /// for the single caller that swaps unloadGuard from 0 to 1.
    /// </summary>
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    internal static void onDomainUnload(object A_0, EventArgs A_1)
    {
        if (unloadRegistered != 0 && Interlocked.Exchange(ref unloadGuard, 1) == 0)
        {
            // The decrement comes before the exit callbacks, but ig runs only for the caller that
            // brought initializedDomainCount to zero, so shared teardown happens once across
            // loads.
            bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            runAppExitCallback();
            if (lastDomain)
            {
                ig();
            }
        }
    }

    /// <summary>
    /// Any exception thrown during cleanup is rethrown as a nested module-load exception that keeps
    /// the original failure.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void cleanupAfterFailure(LanguageSupport* t, Exception innerException)
    {
        // Undoes the initializedDomainCount increment made in initializeLanguageSupport, so a failed
        // load doesn't leave the count raised.
        try
        {
            bool lastDomain = Interlocked.Decrement(ref initializedDomainCount) == 0;
            runAppExitCallback();
            if (lastDomain)
            {
                ig();
            }
        }
        catch (Exception nestedException) when (nestedException is not RuntimeWrappedException)
        {
            throwNestedModuleLoadException(innerException, nestedException);
        }
        catch (RuntimeWrappedException)
        {
            // Exceptions that aren't Exception types reach here wrapped, so no nested exception
            // object can be passed on.
            throwNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates a GCHandle with no target and stores its value in the first 8 bytes of t; this
    /// must run before setString or getString touches t.
    /// </summary>
    [SecurityCritical]
    internal unsafe static LanguageSupport* constructLanguageSupport(LanguageSupport* t)
    {
        allocateHandle((NativeBlock8*)t);
        return t;
    }

    /// <summary>
    /// Frees the handle made by constructLanguageSupport; after this the slot holds 0.
    /// </summary>
    [SecurityCritical]
    internal unsafe static void destroyLanguageSupport(LanguageSupport* t)
    {
        freeHandle((NativeBlock8*)t);
    }

    /// <summary>
    /// Stores a failure message, counts this domain and then runs ic; any exception becomes a
    /// ModuleLoadException that carries the most recent message.
    /// </summary>
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void initializeLanguageSupport(LanguageSupport* t)
    {
        bool counted = false;
        // The increment sits in a finally of a constrained region so it can't be cut off halfway;
        // counted then tells the handlers whether initializedDomainCount must be lowered again.
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            setString((NativeBlock8*)t, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref initializedDomainCount);
                counted = true;
            }

            // Later steps may replace the stored message, so a failure here is reported with
            // whatever text the failing step last wrote.
            ic(t);
        }
        catch (Exception ex) when (ex is not RuntimeWrappedException)
        {
            // The count is lowered only when the increment actually ran; if setString itself
            // threw, counted is still false.
            if (counted)
            {
                cleanupAfterFailure(t, ex);
            }

            // Throwing from the catch replaces the original exception, which is kept as the inner
            // exception.
            throwModuleLoadException(getString((NativeBlock8*)t), ex);
        }
        catch (RuntimeWrappedException)
        {
            if (counted)
            {
                cleanupAfterFailure(t, null);
            }

            throwModuleLoadException(getString((NativeBlock8*)t), null);
        }
    }

    /// <summary>
    /// Treats the 64-bit value at t as a GCHandle and returns its target; it requires
    /// allocateHandle to have run first.
    /// </summary>
    [SecuritySafeCritical]
    internal unsafe static string getString(NativeBlock8* t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
        return (string)handle.Target;
    }

    /// <summary>
    /// Overwrites the target of the handle stored at t and returns t; the handle value itself
    /// doesn't change.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static NativeBlock8* setString(NativeBlock8* t, string value)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
        handle.Target = value;
        return t;
    }

    /// <summary>
    /// Frees the handle and zeroes the slot so the freed value isn't reused.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static void freeHandle(NativeBlock8* t)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(long*)t);
        handle.Free();
        *(long*)t = 0L;
    }

    /// <summary>
    /// A normal GCHandle with a null target; setString gives it a target later.
    /// </summary>
    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal unsafe static NativeBlock8* allocateHandle(NativeBlock8* t)
    {
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(long*)t = (long)intPtr;
        return t;
    }

    /// <summary>
    /// Wraps storedValuePointer as a GCHandle and returns it boxed, or returns null when the
    /// pointer is null.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static ValueType getStoredHandle()
    {
        if (storedValuePointer != null)
        {
            IntPtr value = new IntPtr(storedValuePointer);
            return (ValueType)GCHandle.FromIntPtr(value);
        }

        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static void storeValue(object value)
    {
        // The pointer is cleared first so nothing reads an old value while setStoredValue stores the
        // new one.
        storedValuePointer = null;
        setStoredValue(value);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool hasStoredValue()
    {
        return getStoredValue() != null;
    }

    /// <summary>
    /// The first call, or any call after the stored value is gone, stores a fresh object and resets
    /// the count. For example, two acquires raise it to 2, and two releases bring it to 0 and clear
    /// the value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void addReference()
    {
        if (!hasStoredValue())
        {
            storeValue(new object());
            initRefCount = 0;
        }

        initRefCount++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void releaseReference()
    {
        initRefCount--;
        // When the count reaches zero, clearStoredValue runs; a release without a matching acquire
        // drives the count below zero and never reaches it.
        if (initRefCount == 0)
        {
            clearStoredValue();
        }
    }

    /// <summary>
    /// Returns whether a stored value exists after adding the reference; callers go on only when it
    /// is true.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool acquireReference()
    {
        addReference();
        return hasStoredValue();
    }

    /// <summary>
    /// Only drops one reference; the stored value is cleared when the count reaches zero.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void release()
    {
        releaseReference();
    }

    /// <summary>
    /// Returns 1 only when the reference is acquired, after setting up an empty exit list;
    /// otherwise it returns 0 and allocates nothing.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_m()
    {
        int result = 0;
        if (acquireReference())
        {
            // 256 bytes hold 32 eight-byte function pointers, which matches the size of 32 set
            // below. AllocHGlobal throws OutOfMemoryException if the block can't be allocated.
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            // Begin and end both hold the encoded pointer, marking an empty list.
            __onexitbegin_m = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32uL;
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m but for the app-domain list; it returns 1 even when no reference
    /// was acquired.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal unsafe static int _initatexit_app_domain()
    {
        if (acquireReference())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = (delegate*<void>*)EncodePointer(intPtr.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32uL;
        }

        return 1;
    }

    /// <summary>
    /// The handle of the module that defines ThisModule, used by resolveMethod to resolve tokens.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle getModuleHandle()
    {
        return typeof(ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// The pointer value is cast to int and read as a method token in this module; the method's
    /// native entry point is returned as a function pointer.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal unsafe static delegate*<void*> resolveMethod(delegate*<void*> methodToken)
    {
        return (delegate*<void*>)getModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
    }
}
