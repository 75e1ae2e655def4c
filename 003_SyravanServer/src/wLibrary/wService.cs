/*
 * Thin wrapper over the Win32 service control manager in advapi32 for installing, starting,
 * stopping, uninstalling and querying a Windows service by name. Each public operation opens the
 * manager, opens or creates the service with the rights it asks for, makes one call, and then
 * closes the service handle before the manager handle. The operations return 0 on success or the
 * Win32 error code of the failing call, while getState returns a ServiceState instead. After a
 * successful request, start and stop poll through waitState for up to about three seconds for the
 * target state.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace wLibrary {
	public class wService {
		/// <summary>
		/// Flag values passed straight to OpenSCManagerW; AllAccess is their union.
		/// </summary>
		public enum ScmAccessRights {
			Connect=0x0001,
			CreateService=0x0002,
			EnumerateService=0x0004,
			Lock=0x0008,
			QueryLockStatus=0x0010,
			ModifyBootConfig=0x0020,
			StandardRightsRequired=0xF0000,
			AllAccess=(StandardRightsRequired|Connect|CreateService|EnumerateService|Lock|QueryLockStatus|ModifyBootConfig)
		}
		/// <summary>
		/// Flag values for OpenServiceW and CreateServiceW, combined with | as in start and stop.
		/// </summary>
		public enum ServiceAccessRights {
			QueryConfig=0x0001,
			ChangeConfig=0x0002,
			QueryStatus=0x0004,
			EnumerateDependants=0x0008,
			Start=0x0010,
			Stop=0x0020,
			PauseContinue=0x0040,
			Interrogate=0x0080,
			UserDefinedControl=0x0100,
			Delete=0x00010000,
			StandardRightsRequired=0xF0000,
			AllAccess=(StandardRightsRequired|QueryConfig|ChangeConfig|
				QueryStatus|EnumerateDependants|Start|Stop|PauseContinue|
				Interrogate|UserDefinedControl)
		}
		/// <summary>
		/// Numbers match the Win32 start types; install uses AutoStart.
		/// </summary>
		public enum ServiceStartType {
			Start=0x00000000,
			SystemStart=0x00000001,
			AutoStart=0x00000002,
			DemandStart=0x00000003,
			Disabled=0x00000004
		}
		public enum ServiceControl {
			Stop=0x00000001,
			Pause=0x00000002,
			Continue=0x00000003,
			Interrogate=0x00000004,
			Shutdown=0x00000005,
			ParamChange=0x00000006,
			NetBindAdd=0x00000007,
			NetBindRemove=0x00000008,
			NetBindEnable=0x00000009,
			NetBindDisable=0x0000000A
		}
		public enum ServiceError {
			Ignore=0x00000000,
			Normal=0x00000001,
			Severe=0x00000002,
			Critical=0x00000003
		}
		/// <summary>
		/// Values 1 to 7 are read straight from SERVICE_STATUS. Values 0 and 8 are set only by
		/// getState.
		/// </summary>
		public enum ServiceState {
			Unknown=0, // The state cannot be (has not been) retrieved.
			Stopped=1,
			StartPending=2,
			StopPending=3,
			Running=4,
			ContinuePending=5,
			PausePending=6,
			Paused=7,
			NotInstalled=8 // The service does not exist (OpenServiceW fails with 1060).
		}
		/// <summary>
		/// Declared as a class rather than a struct, so each native call receives a reference and
		/// fills the fields in. Field order and sizes must match the native SERVICE_STATUS.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SERVICE_STATUS {
			public int dwServiceType=0;
			public ServiceState dwCurrentState=0;
			public int dwControlsAccepted=0;
			public int dwWin32ExitCode=0;
			public int dwServiceSpecificExitCode=0;
			public int dwCheckPoint=0;
			public int dwWaitHint=0;
		};

		public const int SERVICE_WIN32_OWN_PROCESS=0x00000010;
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool ChangeServiceConfigW(
			IntPtr hService,
			int dwServiceType,
			ServiceStartType dwStartType,
			ServiceError dwErrorControl,
			string lpBinaryPathName,
			string lpLoadOrderGroup,
			IntPtr lpdwTagId,
			string lpDependencies,
			string lpServiceStartName,
			string lpPassword,
			string lpDisplayName
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool CloseServiceHandle(IntPtr hSCObject);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool ControlService(
			IntPtr hService,
			ServiceControl dwControl,
			SERVICE_STATUS lpServiceStatus
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern IntPtr CreateServiceW(
			IntPtr hSCManager,
			string lpServiceName,
			string lpDisplayName,
			ServiceAccessRights dwDesiredAccess,
			int dwServiceType,
			ServiceStartType dwStartType,
			ServiceError dwErrorControl,
			string lpBinaryPathName,
			string lpLoadOrderGroup,
			IntPtr lpdwTagId,
			string lpDependencies,
			string lpServiceStartName,
			string lpPassword
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool DeleteService(IntPtr hService);
		/// <summary>
		/// Returns NotInstalled when the service does not exist, and Unknown if the manager or
		/// service cannot otherwise be opened or queried.
		/// </summary>
		public static ServiceState getState(string serviceName) {
			// Full manager rights are requested even though only a status query follows, so a
			// caller without those rights gets Unknown.
			var state=ServiceState.Unknown;
			IntPtr serviceManager=OpenSCManagerW(null,null,ScmAccessRights.AllAccess);
			if(serviceManager==IntPtr.Zero) {
				return state;
			}
			IntPtr service=OpenServiceW(serviceManager,serviceName,ServiceAccessRights.QueryStatus);
			if(service!=IntPtr.Zero) {
				SERVICE_STATUS status=new SERVICE_STATUS();
				// If the query fails, the state stays Unknown.
				if(QueryServiceStatus(service,status)) {
					state=status.dwCurrentState;
				}
				CloseServiceHandle(service);
			} else if(Marshal.GetLastWin32Error()==1060) {
				state=ServiceState.NotInstalled;
			}
			CloseServiceHandle(serviceManager);
			return state;
		}
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern IntPtr OpenSCManagerW(
			string machineName,
			string databaseName,
			ScmAccessRights dwDesiredAccess
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern IntPtr OpenServiceW(
			IntPtr hSCManager,
			string lpServiceName,
			ServiceAccessRights dwDesiredAccess
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool QueryServiceStatus(
			IntPtr hService,
			SERVICE_STATUS lpServiceStatus
			);
		[DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
		public static extern bool StartServiceW(
			IntPtr hService,
			int dwNumServiceArgs,
			IntPtr lpServiceArgVectors
			);
		#region Install

		/// <summary>
		/// Registers fileName as an own-process service that starts automatically, with normal
		/// error control, the default account and no dependencies. It returns 0 or the Win32 error
		/// and does not start the service.
		/// </summary>
		public static int install(string serviceName,string displayName,string fileName) {
			IntPtr serviceManager=OpenSCManagerW(
				null,
				null,
				ScmAccessRights.AllAccess
				);
			if(serviceManager==IntPtr.Zero) {
				return Marshal.GetLastWin32Error();
			}
			int errorCode=0;
			IntPtr service=CreateServiceW(
				serviceManager,
				serviceName,
				displayName,
				ServiceAccessRights.AllAccess,
				SERVICE_WIN32_OWN_PROCESS,
				ServiceStartType.AutoStart,
				ServiceError.Normal,
				fileName,
				null,
				IntPtr.Zero,
				null,
				null,
				null
				);
			// The handle from CreateServiceW is only closed, never used.
			if(service==IntPtr.Zero) {
				errorCode=Marshal.GetLastWin32Error();
			} else {
				CloseServiceHandle(service);
			}
			CloseServiceHandle(serviceManager);
			return errorCode;
		}

		#endregion Install
		#region Start

		public static int start(string serviceName) {
			IntPtr serviceManager=OpenSCManagerW(
				null,
				null,
				ScmAccessRights.AllAccess
				);
			if(serviceManager==IntPtr.Zero) {
				return Marshal.GetLastWin32Error();
			}
			int errorCode=0;
			IntPtr service=OpenServiceW(
				serviceManager,
				serviceName,
				ServiceAccessRights.Start|ServiceAccessRights.QueryStatus
				);
			if(service==IntPtr.Zero) {
				errorCode=Marshal.GetLastWin32Error();
			} else {
				// No start arguments are passed. A waitState timeout is not reported, so a return
				// of 0 can mean the service is still starting.
				if(StartServiceW(service,0,IntPtr.Zero)==false) {
					errorCode=Marshal.GetLastWin32Error();
				} else {
					waitState(service,ServiceState.Running);
				}
				CloseServiceHandle(service);
			}
			CloseServiceHandle(serviceManager);
			return errorCode;
		}

		#endregion Start
		#region Stop

		public static int stop(string serviceName,bool wait=true) {
			IntPtr serviceManager=OpenSCManagerW(
				null,
				null,
				ScmAccessRights.AllAccess
				);
			if(serviceManager==IntPtr.Zero) {
				return Marshal.GetLastWin32Error();
			}
			int errorCode=0;
			IntPtr service=OpenServiceW(
				serviceManager,
				serviceName,
				ServiceAccessRights.Stop|ServiceAccessRights.QueryStatus
				);
			if(service==IntPtr.Zero) {
				errorCode=Marshal.GetLastWin32Error();
			} else {
				SERVICE_STATUS status=new SERVICE_STATUS();
				// ControlService fills status with the state right after the request. That value
				// is ignored, and waitState polls instead.
				if(ControlService(
					service,
					ServiceControl.Stop,
					status
					)==false) {
					errorCode=Marshal.GetLastWin32Error();
				} else {
					waitState(service,ServiceState.Stopped);
				}
				CloseServiceHandle(service);
			}
			CloseServiceHandle(serviceManager);
			return errorCode;
		}

		#endregion Stop
		#region Uninstall

		public static int uninstall(string serviceName) {
			IntPtr serviceManager=OpenSCManagerW(
				null,
				null,
				ScmAccessRights.AllAccess
				);
			if(serviceManager==IntPtr.Zero) {
				return Marshal.GetLastWin32Error();
			}
			int errorCode=0;
			IntPtr service=OpenServiceW(
				serviceManager,
				serviceName,
				ServiceAccessRights.Delete
				);
			if(service==IntPtr.Zero) {
				errorCode=Marshal.GetLastWin32Error();
			} else {
				// DeleteService marks the service for deletion. The actual removal may wait until
				// open handles to it are closed.
				if(!DeleteService(service)) {
					errorCode=Marshal.GetLastWin32Error();
				}
				CloseServiceHandle(service);
			}
			CloseServiceHandle(serviceManager);
			return errorCode;
		}

		#endregion Uninstall
		#region Common

		/// <summary>
		/// Polls until the service reports serviceState or 3000 ms pass, and returns either way.
		/// The subtraction stays correct when TickCount wraps, because int arithmetic wraps:
		/// starting at int.MaxValue-100 and later reading int.MinValue+50 gives 151.
		/// </summary>
		private static void waitState(IntPtr service,ServiceState serviceState) {
			int ticks=Environment.TickCount;
			while(Environment.TickCount-ticks<3000) {
				SERVICE_STATUS status=new SERVICE_STATUS();
				if(QueryServiceStatus(service,status) && status.dwCurrentState==serviceState) {
					break;
				}
				// Sleep(1) yields the thread between polls. The actual spacing depends on the
				// system timer.
				Thread.Sleep(1);
			}
		}

		#endregion Common
	}
}
