using System.Diagnostics;

namespace Evtarix.Tests;

public class TunnelTests : Harness
{
    // The least that the tunnel service accepts as a config.
    private const string TunnelConfig = "[Interface]\nPrivateKey = a\n[Peer]\nPublicKey = b\nEndpoint = vpn.example:51820\n";

    private MainForm Connect(string email = "trial@example.com")
    {
        Service.SetPaid(email);
        var form = SignIn(email);
        Press(form, "_power");
        return form;
    }

    [Fact]
    public void ConnectRegistersTheDeviceAndStartsTheService()
    {
        var form = Connect();
        Assert.Equal("Connected", Text(form, "_status"));
        Until(() => Text(form, "_sub") == "Connected for 00:00:01");
        Assert.True(Tunnel.Service.IsRunning(Store.ConfigFile));

        var device = Account()["devices"]!.AsArray().Single()!;
        Assert.Equal(Store.Load().DeviceId, device["id"]!.ToString());
        var config = File.ReadAllText(Store.ConfigFile);
        Assert.Matches(@"\[Interface\]\s+PrivateKey = [A-Za-z0-9+/]{43}=\s+Address = 10\.8\.0\.2/32\s+DNS = 10\.8\.0\.1", config);
        Assert.Contains("[Peer]\nPublicKey = G7E9GEA0YTUJy83jz++L/ntEkf+9072sNNfbM93aJl0=\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = vpn.example:51820", config.Replace("\r", ""));
    }

    [Fact]
    public void DisconnectStopsTheServiceAndConnectReusesTheDevice()
    {
        var form = Connect();
        var deviceId = Store.Load().DeviceId;
        Press(form, "_power");
        Assert.Equal("Not connected", Text(form, "_status"));
        Assert.False(Tunnel.Service.IsRunning(Store.ConfigFile));

        Press(form, "_power");
        Assert.Equal("Connected", Text(form, "_status"));
        Assert.Equal(deviceId, Store.Load().DeviceId);
        Assert.Equal(1, DeviceCount());
    }

    [Fact]
    public void StatusFollowsAServiceStoppedFromOutside()
    {
        var form = Connect();
        Tunnel.Service.Remove(Store.ConfigFile, waitForStop: true);
        Until(() => Text(form, "_status") == "Not connected", seconds: 3);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AtTheDeviceLimitADeviceCanBeReplaced(bool replace)
    {
        Service.SetPaid("noplan@example.com");
        SignIn("noplan@example.com").Close();
        var old = Task.Run(() => Api.AddDevice(Store.Load().Token!, "Old laptop", Convert.ToBase64String(new byte[32]))).Result;
        var form = Open();

        // The dialog runs its own message loop; this timer answers it from inside that loop.
        string[] listed = [];
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<ReplaceDeviceForm>().FirstOrDefault() is not { } dialog) return;
            listed = Get<ListBox>(dialog, "_list").Items.Cast<string>().ToArray();
            dialog.DialogResult = replace ? DialogResult.OK : DialogResult.Cancel;
        };
        answer.Start();
        Press(form, "_power");

        Assert.Equal(["Old laptop"], listed);
        var devices = Account()["devices"]!.AsArray().Select(d => d!["id"]!.ToString()).ToArray();
        if (replace)
        {
            Assert.Equal("Connected", Text(form, "_status"));
            Assert.Equal([Store.Load().DeviceId!], devices);
        }
        else
        {
            Assert.Equal("Your plan allows 1 device. Remove one to add this device.", Text(form, "_homeMsg"));
            Assert.Equal([old["device"]!["id"]!.ToString()], devices);
        }
    }

    [Fact]
    public void ADeviceRemovedElsewhereDropsTheTunnelAtStart()
    {
        Connect().Close();
        var token = Store.Load().Token!;
        Task.Run(() => Api.RemoveDevice(token, Store.Load().DeviceId!)).Wait();

        var form = Open();
        Until(() => Store.Load().DeviceId == null);
        Assert.False(Store.HasConfig);
        Assert.False(Tunnel.Service.IsRunning(Store.ConfigFile));

        Press(form, "_power");
        Assert.Equal("Connected", Text(form, "_status"));
        Assert.Equal(1, DeviceCount());
    }

    [Fact]
    public void SignOutRemovesTunnelDeviceAndSession()
    {
        var form = Connect();
        var token = Store.Load().Token!;
        ClickLink(form, "_signOut");
        Until(() => Get<Panel>(form, "_signIn").Visible && !Busy(form));

        Assert.False(Tunnel.Service.IsRunning(Store.ConfigFile));
        Assert.False(Store.HasConfig);
        Assert.Null(Store.Load().Token);
        Assert.Empty(Task.Run(() => Api.Me(token)).Result["devices"]!.AsArray());
    }

    [Fact]
    public void ServiceModeRunsUntilStoppedAndEndsWithoutAConfig()
    {
        var main = typeof(MainForm).Assembly.EntryPoint!;
        var missing = Task.Run(() => main.Invoke(null, new object[] { new[] { "/service", "/nonexistent/RalvoLor.conf" } }));
        Assert.True(missing.Wait(TimeSpan.FromSeconds(5)));

        var config = Path.Combine(Path.GetTempPath(), "ralvolor-service-test.conf");
        File.WriteAllText(config, TunnelConfig);
        using var service = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" /service \"{config}\"")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        var line = service.StandardOutput.ReadLineAsync();
        Assert.True(line.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal("tunnel: up, tunnelling to vpn.example:51820", line.Result);
        Assert.False(service.HasExited);
        Process.Start("kill", service.Id.ToString())!.WaitForExit(5000);
        Assert.True(service.WaitForExit(5000));
    }

    [Fact]
    public void AddReplacesARunningServiceAndRemoveOfAMissingOneSucceeds()
    {
        var config = Path.Combine(Path.GetTempPath(), "ralvolor-add-test.conf");
        File.WriteAllText(config, TunnelConfig);
        var record = Path.Combine(Environment.GetEnvironmentVariable("RALVOLOR_SCM_DIR")!, Tunnel.Service.ServiceName(config));
        try
        {
            Tunnel.Service.Add(config);
            var first = File.ReadAllLines(record)[1];
            Until(() => File.Exists(record + ".log") && File.ReadAllText(record + ".log").Contains("tunnel: up"));
            Tunnel.Service.Add(config);
            Assert.True(Tunnel.Service.IsRunning(config));
            Assert.NotEqual(first, File.ReadAllLines(record)[1]);
            var stat = "/proc/" + first + "/stat";
            Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z"), "the replaced service still runs");
        }
        finally { Tunnel.Service.Remove(config, waitForStop: true); }
        Assert.False(Tunnel.Service.IsRunning(config));
        Tunnel.Service.Remove(config, waitForStop: true);
    }
}
