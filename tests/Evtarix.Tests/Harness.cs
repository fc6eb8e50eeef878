using System.Reflection;
using System.Text.Json.Nodes;
using AccountService;
using Evtarix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evtarix.Tests;

/// <summary>
/// Each test gets a fresh account service stand-in, no saved session and no tunnel service; the
/// window is made as Program makes it and driven through its own controls.
/// </summary>
public abstract class Harness : IDisposable
{
    private const string Prefix = "http://127.0.0.1:5917/";
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "ralvolor-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);
    private static readonly string Bin = Path.GetDirectoryName(typeof(Harness).Assembly.Location)!;
    protected static readonly string Exe = Path.Combine(Bin, "RalvoLor.exe");
    private static Server? _running;
    protected readonly Server Service;
    private readonly List<Form> _forms = new();

    static Harness()
    {
        // Before Store and Api first read them.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("RALVOLOR_SCM_DIR", Directory.CreateDirectory(Path.Combine(Root, "services")).FullName);
        Environment.SetEnvironmentVariable("RALVOLOR_EXE", Exe);
        Environment.SetEnvironmentVariable("EVTARIX_API", Prefix);
    }

    protected Harness() => Service = Reset();

    // Not inlined: Mono may set up Store's paths as soon as it compiles a method that uses Store,
    // and they must come from the variables above.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Server Reset()
    {
        Tunnel.Service.Remove(Store.ConfigFile, waitForStop: true);
        Store.DeleteConfig();
        Store.ClearSession();
        return RestartService();
    }

    protected static Server RestartService()
    {
        _running?.Stop();
        _running = new Server(Path.Combine(Bin, "accounts.json"));
        _running.Start(Prefix);
        return _running;
    }

    public void Dispose()
    {
        // The window's status timer is not among its components, so it outlives the window.
        foreach (var form in _forms) { Get<System.Windows.Forms.Timer>(form, "_timer").Dispose(); form.Dispose(); }
        Tunnel.Service.Remove(Store.ConfigFile, waitForStop: true);
        _running?.Stop();
    }

    protected MainForm Open()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm();
        _forms.Add(form);
        form.Show();
        Until(() => Get<Panel>(form, "_signIn").Visible || Get<Panel>(form, "_home").Visible);
        return form;
    }

    /// <summary>Pumps the window's messages until the condition holds.</summary>
    protected static void Until(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("The window never got there.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    protected static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    protected static string Text(MainForm form, string label) => Get<Control>(form, label).Text;

    protected static bool Busy(MainForm form) => Get<bool>(form, "_busy");

    protected static void ClickLink(MainForm form, string link)
    {
        var l = Get<LinkLabel>(form, link);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(l, new object[] { new LinkLabelLinkClickedEventArgs(l.Links[0]) });
    }

    /// <summary>Clicks the control and waits for the action it starts to end.</summary>
    protected static void Press(MainForm form, string control)
    {
        var c = Get<Control>(form, control);
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(c, new object[] { EventArgs.Empty });
        Until(() => !Busy(form));
    }

    protected MainForm SignIn(string email, string password = "letmein1")
    {
        var form = Open();
        Get<Field>(form, "_email").Box.Text = email;
        Get<Field>(form, "_password").Box.Text = password;
        Press(form, "_signInBtn");
        return form;
    }

    /// <summary>The account as the service has it, asked for with the saved token.</summary>
    protected static JsonObject Account() => Task.Run(() => Api.Me(Store.Load().Token!)).Result;

    protected static int DeviceCount() => Account()["devices"]!.AsArray().Count;
}
