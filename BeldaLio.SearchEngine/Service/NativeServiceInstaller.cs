/*
 * Registers, starts and removes Windows services by calling the Service Control Manager in
 * advapi32 directly. InstallService opens the manager with create rights, creates an auto-start
 * service that runs in its own process for the given command line, and starts it at once.
 * UnInstallService opens the manager, then the named service with delete rights, and asks for it
 * to be deleted. Each method closes the handles it opened on the success path and before every
 * throw, so callers only need to catch the exception.
 */
using System;
using System.Runtime.InteropServices;
using BeldaLio.AdvancedNetworkSearch.Config;

namespace BeldaLio.SearchEngine.Service
{
    class NativeServiceInstaller
    {
        const int SC_MANAGER_CREATE_SERVICE = 0x0002;
        const int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
        const int SERVICE_DEMAND_START = 0x00000003;
        const int SERVICE_ERROR_NORMAL = 0x00000001;
        const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        const int SERVICE_QUERY_CONFIG = 0x0001;
        const int SERVICE_CHANGE_CONFIG = 0x0002;
        const int SERVICE_QUERY_STATUS = 0x0004;
        const int SERVICE_ENUMERATE_DEPENDENTS = 0x0008;
        const int SERVICE_START = 0x0010;
        const int SERVICE_STOP = 0x0020;
        const int SERVICE_PAUSE_CONTINUE = 0x0040;
        const int SERVICE_INTERROGATE = 0x0080;
        const int SERVICE_USER_DEFINED_CONTROL = 0x0100;
        /// <summary>
        /// Combines the standard required rights with each service-specific right listed above:
        /// 0xF0000 | 0x1FF gives 0xF01FF.
        /// </summary>
        const int SERVICE_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG | SERVICE_QUERY_STATUS | SERVICE_ENUMERATE_DEPENDENTS | SERVICE_START | SERVICE_STOP | SERVICE_PAUSE_CONTINUE | SERVICE_INTERROGATE | SERVICE_USER_DEFINED_CONTROL);
        const int SERVICE_AUTO_START = 0x00000002;
        const int GENERIC_WRITE = 0x40000000;
        const int DELETE = 0x10000;


        [DllImport("advapi32.dll")]
        static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);
        [DllImport("Advapi32.dll")]
        static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,
         int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,
         string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

        [DllImport("advapi32.dll")]
        static extern void CloseServiceHandle(IntPtr SCHANDLE);

        [DllImport("advapi32.dll")]
        static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, int dwNumServiceArgs);
        [DllImport("advapi32.dll")]
        static extern Int32 DeleteService(IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        static extern int GetLastError();

        public static void InstallService(string svcPath, string svcName, string svcDispName)
        {
            IntPtr sc_handle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);
            // OpenSCManager reports failure by returning a zero handle.
            if (sc_handle.ToInt32() == 0)
            {
                throw new Exception("Open Service Manager error.");
            }
            // The null start name and password run the service under the LocalSystem account, and
            // a zero tag id and null dependencies leave it with no load group or prerequisites.
            IntPtr sv_handle = CreateService(sc_handle, svcName, svcDispName,
            SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL,
            svcPath, null, 0, null, null, null);
            if (sv_handle.ToInt32() == 0)
            {
                CloseServiceHandle(sc_handle);
                // When Configuration.IsWin2000 is true, a failed create returns quietly and
                // nothing is started. Otherwise the failure throws with the Win32 error code.
                if (! Configuration.IsWin2000)
                    throw  new Exception ("Service installing error, error code = " + GetLastError() + " .");
                return;
            }

            // The service handle is closed right after the start attempt because only the result
            // is needed. A zero result means the start request failed.
            int nResult = StartService(sv_handle, 0, null);
            CloseServiceHandle(sv_handle);
            if (nResult == 0)
            {
                CloseServiceHandle(sc_handle);
                throw new Exception("Service starting error.");
            }
            CloseServiceHandle(sc_handle);
        }

        public static void UnInstallService(string svcName)
        {
            // Only write access is asked of the manager here; the delete right is requested on the
            // service handle below.
            IntPtr sc_hndl = OpenSCManager(null, null, GENERIC_WRITE);
            if (sc_hndl.ToInt32() == 0)
            {
                throw new System.Exception("Open Service Manager error.");
            }

            // DELETE is the one right DeleteService needs on this handle.
            IntPtr svc_hndl = OpenService(sc_hndl, svcName, DELETE);

            if (svc_hndl.ToInt32() == 0)
            {
                CloseServiceHandle(sc_hndl);
                throw new System.Exception("Open Service error.");
            }

            // DeleteService only marks the service for deletion. A service that is still running
            // or still has open handles is removed later, once it stops and they are closed.
            int nResult = DeleteService(svc_hndl);
            CloseServiceHandle(svc_hndl);

            if (nResult == 0)
            {
                CloseServiceHandle(sc_hndl);
                throw new System.Exception("Service delete error.");
            }
            CloseServiceHandle(sc_hndl);
        }
    }
}
