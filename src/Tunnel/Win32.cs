using System.Runtime.InteropServices;

namespace Tunnel;

/// <summary>The service control manager calls of advapi32 that Service makes.</summary>
internal static class Win32
{
    private const string Advapi = "advapi32.dll";

    [Flags]
    public enum ScmAccessRights : uint { Connect = 0x0001, AllAccess = 0xF003F }

    [Flags]
    public enum ServiceAccessRights : uint { QueryStatus = 0x0004, AllAccess = 0xF01FF }

    public enum ServiceType : uint { Win32OwnProcess = 0x10 }
    public enum ServiceStartType : uint { Demand = 3 }
    public enum ServiceError : uint { Normal = 1 }
    public enum ServiceConfigType : uint { Description = 1, SidInfo = 5 }
    public enum ServiceSidType : uint { Unrestricted = 1 }
    public enum ServiceControl : uint { Stop = 1 }
    public enum ServiceState : uint { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ServiceDescription
    {
        public string lpDescription;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class ServiceStatus
    {
        public ServiceType dwServiceType;
        public ServiceState dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    [DllImport(Advapi, EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenSCManager(string? machineName, string? databaseName, ScmAccessRights access);

    [DllImport(Advapi, EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr OpenService(IntPtr scm, string serviceName, ServiceAccessRights access);

    [DllImport(Advapi, EntryPoint = "CreateServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateService(IntPtr scm, string serviceName, string displayName,
        ServiceAccessRights access, ServiceType serviceType, ServiceStartType startType, ServiceError errorControl,
        string binaryPathName, string? loadOrderGroup, IntPtr tagId, string? dependencies,
        string? serviceStartName, string? password);

    [DllImport(Advapi, EntryPoint = "ChangeServiceConfig2W", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceSidType info);

    [DllImport(Advapi, EntryPoint = "ChangeServiceConfig2W", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool ChangeServiceConfig2(IntPtr service, ServiceConfigType infoLevel, ref ServiceDescription info);

    [DllImport(Advapi, EntryPoint = "StartServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool StartService(IntPtr service, int argc, string[]? argv);

    [DllImport(Advapi, SetLastError = true)]
    public static extern bool ControlService(IntPtr service, ServiceControl control, [In, Out] ServiceStatus status);

    [DllImport(Advapi, SetLastError = true)]
    public static extern bool QueryServiceStatus(IntPtr service, [In, Out] ServiceStatus status);

    [DllImport(Advapi, SetLastError = true)]
    public static extern bool DeleteService(IntPtr service);

    [DllImport(Advapi, SetLastError = true)]
    public static extern bool CloseServiceHandle(IntPtr handle);
}
