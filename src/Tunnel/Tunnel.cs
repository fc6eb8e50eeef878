/*
 * Creates WireGuard keypairs and manages one Windows service per tunnel config file, both through
 * tunnel.dll and the Service Control Manager. The service name comes only from the config file's
 * base name, so Add, Remove and IsRunning must be given the same config name to address the same
 * service. Add replaces any existing service of that name and retries creation while the old one
 * is still being deleted. It then sets the SID type and description and starts the new service.
 * Remove stops the service, can wait for it to stop, and then deletes it. IsRunning is a read-only
 * status check.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Tunnel;

public class Keypair
{
    public readonly string Public;
    public readonly string Private;
    public Keypair(string pub, string priv) { Public = pub; Private = priv; }

    [DllImport("tunnel.dll", EntryPoint = "WireGuardGenerateKeypair", CallingConvention = CallingConvention.Cdecl)]
    private static extern bool WireGuardGenerateKeypair(byte[] publicKey, byte[] privateKey);

    // Creates WireGuard connection keys.
    public static Keypair Generate()
    {
        // WireGuard keys are 32 bytes, and the native routine fills these buffers in place.
        var pub = new byte[32];
        var priv = new byte[32];
        WireGuardGenerateKeypair(pub, priv);
        // Base64 of 32 bytes gives 44-character strings.
        return new Keypair(Convert.ToBase64String(pub), Convert.ToBase64String(priv));
    }
}

public static class Service
{
    // Names shown for the RalvoLor connection in Windows Services.
    private const string LongName = "RalvoLor connection";
    private const string Description = "Keeps your RalvoLor connection running.";

    /// <summary>
    /// Standard Win32 codes for a service that already exists (1073) and for one that is marked for
    /// deletion (1072).
    /// </summary>
    private const int ErrorServiceExists = 1073;
    private const int ErrorMarkedForDelete = 1072;

    [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool Run([MarshalAs(UnmanagedType.LPWStr)] string configFile);

    /// <summary>
    /// For example, "C:\conf\home.conf" maps to "WireGuardTunnel$home", so configs with the same
    /// base name in different folders share one service.
    /// </summary>
    public static string ServiceName(string configFile) =>
        "WireGuardTunnel$" + Path.GetFileNameWithoutExtension(configFile);

    public static void Add(string configFile)
    {
        var name = ServiceName(configFile);
        var exe = Process.GetCurrentProcess().MainModule!.FileName;
        // Runs RalvoLor.exe /service "<config>" as our connection service.
        var binPath = $"\"{exe}\" /service \"{configFile}\"";

        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // A connection is already configured: replace it.
            var existing = Win32.OpenService(scm, name, Win32.ServiceAccessRights.AllAccess);
            if (existing != IntPtr.Zero)
            {
                Win32.CloseServiceHandle(existing);
                Remove(configFile, waitForStop: true);
            }

            var svc = IntPtr.Zero;
            // Up to 40 tries 500 ms apart, about 20 seconds. A service that still exists is
            // removed again, a pending deletion is simply waited out, and any other error fails at
            // once.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                // Manual start in its own process. The dependency list is a null-separated
                // multi-string, so the service starts only after Nsi and TcpIp.
                svc = Win32.CreateService(scm, name, LongName, Win32.ServiceAccessRights.AllAccess,
                    Win32.ServiceType.Win32OwnProcess, Win32.ServiceStartType.Demand,
                    Win32.ServiceError.Normal, binPath, null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
                if (svc != IntPtr.Zero) break;
                var err = Marshal.GetLastWin32Error();
                if (err != ErrorMarkedForDelete && err != ErrorServiceExists)
                    throw new System.ComponentModel.Win32Exception(err);
                if (err == ErrorServiceExists) Remove(configFile, waitForStop: true);
                Thread.Sleep(500);
            }
            // The loop ran out of attempts without creating the service.
            if (svc == IntPtr.Zero)
                throw new InvalidOperationException("The previous connection is still closing. Please wait a few seconds and try again.");

            try
            {
                // Unrestricted SID type gives the service process its own service SID in its
                // token.
                var sid = Win32.ServiceSidType.Unrestricted;
                if (!Win32.ChangeServiceConfig2(svc, Win32.ServiceConfigType.SidInfo, ref sid))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                var desc = new Win32.ServiceDescription { lpDescription = Description };
                if (!Win32.ChangeServiceConfig2(svc, Win32.ServiceConfigType.Description, ref desc))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

                // Start the connection now.
                if (!Win32.StartService(svc, 0, null))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }

    public static void Remove(string configFile, bool waitForStop)
    {
        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.AllAccess);
        if (scm == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var svc = Win32.OpenService(scm, ServiceName(configFile), Win32.ServiceAccessRights.AllAccess);
            // Any failure to open the service is treated as already removed, not only a missing
            // service.
            if (svc == IntPtr.Zero) return;  // already gone
            try
            {
                var status = new Win32.ServiceStatus();
                // The stop result is not checked, so an already stopped service still goes on to
                // deletion.
                Win32.ControlService(svc, Win32.ServiceControl.Stop, status);
                if (waitForStop)
                {
                    // Polls up to 30 times at 500 ms, about 15 seconds. It stops early on Stopped
                    // or on a failed query, and deletes whether or not the service has stopped.
                    for (var i = 0; i < 30; i++)
                    {
                        if (!Win32.QueryServiceStatus(svc, status) || status.dwCurrentState == Win32.ServiceState.Stopped) break;
                        Thread.Sleep(500);
                    }
                }
                // A service already marked for deletion counts as success. Deletion finishes only
                // after every handle closes, which is why Add retries on 1072.
                if (!Win32.DeleteService(svc) && Marshal.GetLastWin32Error() != ErrorMarkedForDelete)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }

    // Is the connection service running?
    public static bool IsRunning(string configFile)
    {
        // Connect-only rights are enough for a status query, and any failure reports false instead
        // of throwing.
        var scm = Win32.OpenSCManager(null, null, Win32.ScmAccessRights.Connect);
        if (scm == IntPtr.Zero) return false;
        try
        {
            var svc = Win32.OpenService(scm, ServiceName(configFile), Win32.ServiceAccessRights.QueryStatus);
            if (svc == IntPtr.Zero) return false;
            try
            {
                var status = new Win32.ServiceStatus();
                // Only Running counts, so StartPending and StopPending both report false.
                return Win32.QueryServiceStatus(svc, status) && status.dwCurrentState == Win32.ServiceState.Running;
            }
            finally { Win32.CloseServiceHandle(svc); }
        }
        finally { Win32.CloseServiceHandle(scm); }
    }
}
