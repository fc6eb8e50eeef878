/*
 * Runs a two-screen Windows Forms window: a sign-in panel that can switch to a password-reset
 * request, and a home panel with a power button that connects or disconnects a tunnel service. The
 * saved session from `Store` decides which panel is visible. A one-second timer polls the service
 * so the status text and connected duration stay current. Connecting may first register this
 * machine as a device (new keypair, server config written to disk), then starts the service. After
 * the window is shown, `RefreshAccount` checks the account and whether this device is still
 * registered. The `_busy` flag, set through `SetBusy`, makes each action return early while
 * another is running.
 */
#nullable disable
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Evtarix;

/// <summary>Main window: sign in, then Connect / Disconnect.</summary>
public class MainForm : Form
{
    /// <summary>
    /// A null Token means signed out; a null DeviceId means this install has no registered device
    /// yet. `ShowScreen`, `Toggle` and `RefreshAccount` all branch on these two values.
    /// </summary>
    private Store.Session _session = Store.Load();
    /// <summary>
    /// Set only through `SetBusy`. While it is true, each action returns at once and `UpdateStatus`
    /// shows `_busyText` instead of the connection state.
    /// </summary>
    private bool _busy;
    private string _busyText = "Connecting…";
    /// <summary>
    /// Local time at which a tick first saw the tunnel up. It is kept across ticks with `??=` and
    /// reset to null once the tunnel is down.
    /// </summary>
    private DateTime? _since;

    // Two screens in one window.
    private readonly Panel _signIn = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Both panels fill the client area, and `ShowScreen` makes exactly one of them visible.
    /// </summary>
    private readonly Panel _home = new() { Dock = DockStyle.Fill };

    // Sign in
    private readonly Field _email = new(isPassword: false);
    private readonly Field _password = new(isPassword: true);
    private readonly PillButton _signInBtn = new() { Text = "Sign in" };
    private readonly Label _signInMsg = new();
    private readonly Label _signInSub = new() { Text = "Sign in to your account" };
    private readonly Label _pwLabel = new() { Text = "Password" };
    private readonly LinkLabel _forgotLink = new() { Text = "Forgot password?" };
    private readonly LinkLabel _backLink = new() { Text = "Back to sign in", Visible = false };
    /// <summary>
    /// True while the reset-request form is shown. The button and Enter in the email box then call
    /// `SendReset` instead of `SignIn`.
    /// </summary>
    private bool _forgot;

    // Home
    private readonly Chip _plan = new();
    private readonly PowerButton _power = new();
    private readonly Label _status = new();
    private readonly Label _sub = new();
    private readonly Label _homeMsg = new();
    private readonly Label _deviceVal;
    private readonly Label _planVal;
    private readonly Label _account = new();
    private readonly LinkLabel _manage = new() { Text = "Manage plan" };
    private readonly LinkLabel _signOut = new() { Text = "Sign out" };

    /// <summary>
    /// Each tick calls `UpdateStatus`, which re-queries the service state.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// Null when the account grants access, otherwise the explanation to show. `ShowAccount` sets
    /// it, and `Toggle` reads it before registering a new device.
    /// </summary>
    private string _noAccess;

    public MainForm()
    {
        Text = "RalvoLor";
        ClientSize = new Size(420, 640);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.F(10f);
        DoubleBuffered = true;

        _deviceVal = new Label();
        _planVal = new Label();
        _signIn.BackColor = Theme.Bg;
        _home.BackColor = Theme.Bg;

        BuildSignIn();
        BuildHome();
        Controls.Add(_home);
        Controls.Add(_signIn);

        // The timer runs from construction, but `UpdateStatus` returns at once while the home
        // panel is hidden, so ticks before sign-in do nothing.
        _timer.Tick += (_, _) => UpdateStatus();
        _timer.Start();

        // RefreshAccount waits on the network, so it runs after the window is visible rather than
        // in the constructor.
        Shown += async (_, _) =>
        {
            ShowScreen();
            // Only a stored token triggers the account check; without one the sign-in panel stays
            // up.
            if (_session.Token != null) await RefreshAccount();
        };
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The title bar follows the app theme (immersive dark mode needs the live handle).
        Theme.DarkTitleBar(Handle);
    }

    // ── Sign in ─────────────────────────────────────────────────────

    private void BuildSignIn()
    {
        // Left edge and width of the form column: 40 + 340 leaves a 40 px margin on each side of
        // the 420 px client area.
        const int x = 40, w = 340;

        var brand = new Label { Text = "RalvoLor" };
        Theme.Style(brand, Theme.F(30, FontStyle.Bold), Theme.Yellow, ContentAlignment.MiddleCenter);
        brand.SetBounds(0, 60, 420, 80);

        Theme.Style(_signInSub, Theme.F(11f), Theme.Muted, ContentAlignment.MiddleCenter);
        _signInSub.SetBounds(20, 140, 380, 30);

        var emailLabel = new Label { Text = "Email" };
        Theme.Style(emailLabel, Theme.F(9.5f, FontStyle.Bold), Theme.Muted, ContentAlignment.BottomLeft);
        emailLabel.SetBounds(x + 4, 196, w, 22);
        _email.SetBounds(x, 222, w, 50);

        Theme.Style(_pwLabel, Theme.F(9.5f, FontStyle.Bold), Theme.Muted, ContentAlignment.BottomLeft);
        _pwLabel.SetBounds(x + 4, 286, 150, 22);
        Theme.StyleLink(_forgotLink, Theme.Yellow, ContentAlignment.BottomRight);
        _forgotLink.SetBounds(x + 160, 284, w - 164, 24);
        _forgotLink.LinkClicked += (_, _) => SetForgotMode(true);
        _password.SetBounds(x, 312, w, 50);

        _signInBtn.Click += async (_, _) =>
        {
            if (_forgot) await SendReset();
            else await SignIn();
        };
        // `SuppressKeyPress` keeps Enter from reaching the text box. In sign-in mode, Enter only
        // moves focus to the password box.
        _email.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            if (_forgot) await SendReset();
            else _password.Box.Focus();
        };
        // The password box is hidden in reset mode, so this Enter handler only submits a sign-in.
        _password.Box.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SignIn(); }
        };

        Theme.Style(_signInMsg, Theme.F(10f), Theme.Danger, ContentAlignment.TopCenter);

        Theme.StyleLink(_backLink, Theme.Yellow, ContentAlignment.MiddleCenter);
        _backLink.LinkClicked += (_, _) => SetForgotMode(false);

        var signup = new LinkLabel { Text = "New to Evtarix? Create an account" };
        Theme.StyleLink(signup, Theme.Yellow, ContentAlignment.MiddleCenter);
        signup.SetBounds(x, 584, w, 26);
        signup.LinkClicked += (_, _) => OpenSite("/");

        _signIn.Controls.AddRange(new Control[]
        {
            brand, _signInSub,
            emailLabel, _email, _pwLabel, _forgotLink, _password, _signInBtn,
            _signInMsg, _backLink, signup,
        });
        // The button and message label get their bounds only in `SetForgotMode`, so this first
        // call is what places them.
        SetForgotMode(false);
    }

    /// <summary>Switches between the sign-in form and the reset-request form.</summary>
    private void SetForgotMode(bool on)
    {
        const int x = 40, w = 340;
        _forgot = on;
        _signInMsg.Text = "";
        _signInMsg.ForeColor = Theme.Danger;
        _signInSub.Text = on ? "Reset your password" : "Sign in to your account";
        _pwLabel.Visible = _password.Visible = _forgotLink.Visible = !on;
        _backLink.Visible = on;
        _signInBtn.Text = on ? "Send reset link" : "Sign in";
        // Reset mode moves the button up into the space left by the hidden password row. On:
        // button 296–348, message 362–446, back link at 456. Off: button 386–438, message 450–506.
        _signInBtn.SetBounds(x, on ? 296 : 386, w, 52);
        _signInMsg.SetBounds(x, on ? 362 : 450, w, on ? 84 : 56);
        _backLink.SetBounds(x, 456, w, 26);
        _email.Box.Focus();
    }

    /// <summary>Asks the server to mail a password reset link to the entered email.</summary>
    private async Task SendReset()
    {
        // Ignores repeat clicks while a request is in flight.
        if (_busy) return;
        var email = _email.Box.Text.Trim();
        // Only a minimal check: the text must be non-empty and contain an '@'.
        if (email.Length == 0 || !email.Contains('@'))
        {
            _signInMsg.ForeColor = Theme.Danger;
            _signInMsg.Text = "Enter the email you signed up with.";
            return;
        }
        _signInMsg.Text = "";
        SetBusy(true, "Sending…");
        try
        {
            var res = await Api.ForgotPassword(email);
            _signInMsg.ForeColor = Theme.Muted;
            // The server's message is used when present, otherwise the fallback; " Check your
            // inbox." is appended in both cases.
            _signInMsg.Text = (res["message"]?.ToString()
                ?? "If an account exists for that email, a reset link has been sent.") + " Check your inbox.";
        }
        catch (ApiError e) { _signInMsg.ForeColor = Theme.Danger; _signInMsg.Text = e.Message; }
        finally { SetBusy(false); }
    }

    // ── Home ────────────────────────────────────────────────────────

    private void BuildHome()
    {

        var brand = new Label { Text = "RalvoLor" };
        Theme.Style(brand, Theme.F(17, FontStyle.Bold), Theme.Yellow, ContentAlignment.MiddleLeft);
        brand.SetBounds(24, 20, 220, 40);

        _plan.SetBounds(296, 27, 100, 26);

        _power.SetBounds(70, 76, 280, 280); // big power ring
        _power.Click += async (_, _) => await Toggle();

        Theme.Style(_status, Theme.F(20, FontStyle.Bold), Theme.Text, ContentAlignment.MiddleCenter);
        _status.SetBounds(0, 356, 420, 54);

        Theme.Style(_sub, Theme.F(10.5f), Theme.Muted, ContentAlignment.MiddleCenter);
        _sub.SetBounds(0, 410, 420, 28);

        Theme.Style(_homeMsg, Theme.F(9.5f), Theme.Danger, ContentAlignment.TopCenter);
        _homeMsg.SetBounds(30, 440, 360, 36);

        // details card — equal columns, divider in the middle, nothing right up against the edges
        var card = new Card();
        card.SetBounds(24, 478, 372, 86);

        var deviceCap = new Label { Text = "This device" };
        Theme.Style(deviceCap, Theme.F(9f), Theme.Muted, ContentAlignment.BottomLeft, Theme.Card);
        deviceCap.SetBounds(20, 14, 160, 22);
        Theme.Style(_deviceVal, Theme.F(10.5f, FontStyle.Bold), Theme.Text,
            ContentAlignment.TopLeft, Theme.Card);
        _deviceVal.AutoEllipsis = true;
        // The machine name shown here is also the device name sent in `Toggle`, cut to 40
        // characters.
        _deviceVal.Text = Environment.MachineName;
        _deviceVal.SetBounds(20, 40, 164, 30);

        var divider = new Panel { BackColor = Theme.Line };
        // A 1 px divider at x = 186 splits the 372 px card: the left column starts at 20 and the
        // right column at 206.
        divider.SetBounds(186, 18, 1, 50);

        var planCap = new Label { Text = "Plan" };
        Theme.Style(planCap, Theme.F(9f), Theme.Muted, ContentAlignment.BottomLeft, Theme.Card);
        planCap.SetBounds(206, 14, 150, 22);
        Theme.Style(_planVal, Theme.F(10.5f, FontStyle.Bold), Theme.Text,
            ContentAlignment.TopLeft, Theme.Card);
        _planVal.AutoEllipsis = true;
        _planVal.SetBounds(206, 40, 150, 30);

        card.Controls.AddRange(new Control[] { deviceCap, _deviceVal, divider, planCap, _planVal });

        // bottom row — account, manage plan, sign out
        Theme.Style(_account, Theme.F(9.5f), Theme.Muted, ContentAlignment.MiddleLeft);
        _account.AutoEllipsis = true;
        _account.SetBounds(26, 588, 136, 28);
        Theme.StyleLink(_manage, Theme.Yellow, ContentAlignment.MiddleRight);
        _manage.SetBounds(160, 588, 144, 28);
        _manage.LinkClicked += (_, _) => OpenSite("/");
        Theme.StyleLink(_signOut, Theme.Muted, ContentAlignment.MiddleRight);
        _signOut.SetBounds(304, 588, 92, 28);
        _signOut.LinkClicked += async (_, _) => await SignOut();

        _home.Controls.AddRange(new Control[] { brand, _plan, _power, _status, _sub, _homeMsg, card,
            _account, _manage, _signOut });
    }

    private void ShowScreen()
    {
        // Only the token's presence decides the screen; account details are not needed.
        var signedIn = _session.Token != null;
        _signIn.Visible = !signedIn;
        _home.Visible = signedIn;
        if (!signedIn) _email.Box.Focus();
        UpdateStatus();
    }

    /// <summary>
    /// `UseShellExecute` hands the URL to the shell, so the default browser opens it.
    /// </summary>
    private static void OpenSite(string path) =>
        Process.Start(new ProcessStartInfo("https://portal.example" + path) { UseShellExecute = true });

    /// <summary>
    /// Each read queries the tunnel service for the config file. `UpdateStatus` reads it every
    /// tick, and `Toggle` reads it to pick connect or disconnect.
    /// </summary>
    private static bool Connected => Tunnel.Service.IsRunning(Store.ConfigFile);

    private void UpdateStatus()
    {
        if (!_home.Visible) return;
        var up = Connected;
        // Example: the first tick that sees the tunnel up is at 10:00:00; a tick at 10:01:05 then
        // shows "Connected for 00:01:05".
        if (up) _since ??= DateTime.Now;
        else _since = null;

        // Busy takes precedence over connection state, and the power button is disabled until the
        // operation ends.
        _power.State = _busy ? PowerButton.Mode.Busy : up ? PowerButton.Mode.On : PowerButton.Mode.Off;
        _power.Enabled = !_busy;
        _status.Text = _busy ? _busyText : up ? "Connected" : "Not connected";
        // Yellow text appears only when connected and idle.
        _status.ForeColor = up && !_busy ? Theme.Yellow : Theme.Text;
        _sub.Text = _busy ? "This takes a few seconds"
            : up ? "Connected for " + (DateTime.Now - _since!.Value).ToString(@"hh\:mm\:ss")
            : "Press the button to connect";
    }

    private void SetBusy(bool b, string text = "Connecting…")
    {
        _busy = b;
        _busyText = text;
        // Only the sign-in button is disabled here; the power button follows `_busy` through
        // `UpdateStatus`.
        _signInBtn.Enabled = !b;
        UpdateStatus();
    }

    // ── Actions ─────────────────────────────────────────────────────

    private async Task SignIn()
    {
        // Returns silently, with no message, when busy, the email is blank or the password is
        // empty.
        if (_busy || string.IsNullOrWhiteSpace(_email.Box.Text) || _password.Box.Text.Length == 0) return;
        _signInMsg.Text = "";
        SetBusy(true, "Signing in…");
        try
        {
            var r = await Api.Login(_email.Box.Text.Trim(), _password.Box.Text);
            // The new session keeps only the token with no device id, so the first Connect
            // registers a device.
            _session = new Store.Session(r["token"]!.GetValue<string>(), null);
            Store.Save(_session);
            _password.Box.Text = "";
            // The "me" object may be missing or not an object; `ShowAccount` then leaves the
            // display unchanged.
            ShowAccount(r["me"] as JsonObject);
            ShowScreen();
        }
        catch (ApiError e) { _signInMsg.Text = e.Message; }
        finally { SetBusy(false); }
    }

    private void ShowAccount(JsonObject me)
    {
        if (me == null) return;
        var access = me["access"]?.GetValue<bool>() ?? false;
        var plan = me["planName"]?.ToString() ?? "";
        var status = me["status"]?.ToString() ?? "";
        // A missing emailVerified counts as verified; the other missing flags default to false.
        var emailVerified = me["emailVerified"]?.GetValue<bool>() ?? true;
        var suspended = me["suspended"]?.GetValue<bool>() ?? false;
        var trialEligible = me["trialEligible"]?.GetValue<bool>() ?? false;

        // The message chain below tests in this order: suspended, unverified email, status
        // "pending" (split on trial eligibility), "past_due", then everything else as ended.
        // Example: no access, verified, "pending", trialEligible true gives the free-trial
        // message.
        _plan.Text = plan;
        _account.Text = me["name"]?.ToString() ?? "";
        // Every dead end here is the website's to resolve: email confirmation, a plan that
        // has ended, a payment that didn't go through. Say so.
        _noAccess = access ? null
            : suspended ? "Your account is paused. Please contact support."
            : !emailVerified ? "Confirm your email first: open the link we sent you, then come back and press Connect."
            : status == "pending" ? (trialEligible
                ? "Start your free trial on portal.example (add a card; you aren't charged until it ends), then press Connect."
                : "Choose a plan on portal.example, then press Connect.")
            : status == "past_due" ? "Your last payment didn't go through. Update your card on portal.example."
            : "Your trial or subscription has ended. Manage your plan on portal.example.";
        // Example with plan "Basic": access gives "Basic"; pending or unverified gives "Basic (not
        // started)"; suspended, past_due or any other status gives "Basic (ended)".
        _planVal.Text = access ? plan
            : (status == "pending" || !emailVerified) ? plan + " (not started)" : plan + " (ended)";
        // When access is granted, any existing home message is left as it is.
        if (_noAccess != null) _homeMsg.Text = _noAccess;
    }

    /// <summary>Load the account and make sure this device still exists on it.</summary>
    private async Task RefreshAccount()
    {
        if (_session.Token == null) return;
        try
        {
            var me = await Api.Me(_session.Token);
            var devices = me["devices"] as JsonArray;
            // The check runs only when a device id is stored and the response has a devices array.
            // If the array is absent, the device is assumed still registered.
            if (_session.DeviceId != null && devices != null &&
                !devices.Any(d => d?["id"]?.ToString() == _session.DeviceId))
            {
                // Removed from another device — drop the tunnel and the stored config.
                await Task.Run(() => Tunnel.Service.Remove(Store.ConfigFile, waitForStop: true));
                // The config is deleted only after the service removal has waited for the tunnel
                // to stop.
                Store.DeleteConfig();
                // Clearing DeviceId makes the next Connect register a fresh device.
                _session = _session with { DeviceId = null };
                Store.Save(_session);
            }
            ShowAccount(me);
        }
        catch (ApiError e)
        {
            // A 401 means the token was rejected. `SignOutLocal` switches to the sign-in panel,
            // and the message is set afterwards so it survives. Other API errors show on the home
            // panel.
            if (e.Status == 401) { SignOutLocal(); _signInMsg.Text = "Please sign in again."; }
            else _homeMsg.Text = e.Message;
        }
    }

    private async Task Toggle()
    {
        if (_busy) return;
        _homeMsg.Text = "";
        // Connect or disconnect is chosen from the live service state, not from the button's drawn
        // state.
        if (Connected)
        {
            // Tearing the tunnel is quick but still worth showing, so nothing looks unclickable.
            SetBusy(true, "Disconnecting…");
            // Removal with `waitForStop` runs through `Task.Run`, off the UI thread, so the window
            // keeps repainting while it blocks.
            try { await Task.Run(() => Tunnel.Service.Remove(Store.ConfigFile, waitForStop: true)); }
            catch (Exception e) { _homeMsg.Text = "Couldn't disconnect: " + e.Message; }
            finally { SetBusy(false); }
            return;
        }

        SetBusy(true);
        try
        {
            // Registration happens when no device id is stored or the config file is gone;
            // otherwise the existing config is reused and only the service is started.
            if (_session.DeviceId == null || !Store.HasConfig)
            {
                // Check the account is still good before registering a brand-new device for it.
                if (_noAccess != null)
                {
                    // Refreshes the account only if it last lacked access. The early return still
                    // runs the `finally`, which clears busy.
                    ShowAccount(await Api.Me(_session.Token!));
                    if (_noAccess != null) { _homeMsg.Text = _noAccess; return; }
                    _homeMsg.Text = "";
                }

                // A new keypair is made for each registration. Only the public key goes to the
                // server; the private key goes into the local config.
                var keys = Tunnel.Keypair.Generate();
                // Example: a 45-character machine name is sent as its first 40 characters.
                var name = Environment.MachineName.Length <= 40 ? Environment.MachineName : Environment.MachineName[..40];

                JsonObject r;
                try
                {
                    r = await Api.AddDevice(_session.Token!, name, keys.Public);
                }
                catch (ApiError e) when (e.Status == 403 && e.Message.Contains("allows"))
                {
                    // At the device limit: show the devices and let one go.
                    var me = await Api.Me(_session.Token!);
                    // If the response has no devices array, the dialog gets an empty one.
                    var devices = me["devices"] as JsonArray ?? [];
                    using var pick = new ReplaceDeviceForm(e.Message, devices);
                    // On cancel or no choice, the original 403 is rethrown; the outer `catch`
                    // shows its message.
                    if (pick.ShowDialog(this) != DialogResult.OK || pick.ChosenId == null)
                        throw;

                    // The chosen device is removed, then the same name and key are added again. A
                    // second failure propagates to the outer `catch`.
                    await Api.RemoveDevice(_session.Token!, pick.ChosenId);
                    r = await Api.AddDevice(_session.Token!, name, keys.Public);
                }
                // The written config combines the local private key with the server's "config"
                // object.
                Store.WriteConfig(Store.BuildConfig(keys.Private, (JsonObject)r["config"]!));
                // The stored device id is what `RefreshAccount` later looks for in the account's
                // device list.
                _session = _session with { DeviceId = r["device"]!["id"]!.ToString() };
                Store.Save(_session);
            }

            // Starts the tunnel service with the config file, off the UI thread.
            await Task.Run(() => Tunnel.Service.Add(Store.ConfigFile));
        }
        catch (ApiError e) { _homeMsg.Text = e.Message; }
        catch (Exception e) { _homeMsg.Text = "Couldn't connect: " + e.Message; }
        finally { SetBusy(false); }
    }

    private async Task SignOut()
    {
        SetBusy(true, "Signing out…");
        try
        {
            // Failures in stopping the tunnel or removing the device on the server are ignored, so
            // sign-out always reaches the local cleanup.
            try { await Task.Run(() => Tunnel.Service.Remove(Store.ConfigFile, true)); } catch { }
            if (_session.Token != null && _session.DeviceId != null)
                try { await Api.RemoveDevice(_session.Token, _session.DeviceId); } catch { }
            SignOutLocal();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SignOutLocal()
    {
        // This method is also called directly on a 401 in `RefreshAccount`, so it removes the
        // service itself, synchronously on the UI thread, ignoring errors.
        try { Tunnel.Service.Remove(Store.ConfigFile, true); } catch { }
        Store.DeleteConfig();
        Store.ClearSession();
        // An empty session replaces the old one rather than null, so later `_session.Token` reads
        // remain valid.
        _session = new Store.Session(null, null);
        _homeMsg.Text = "";
        _account.Text = "";
        _plan.Text = "";
        _planVal.Text = "";
        _noAccess = null;
        // With the token now null, `ShowScreen` brings up the sign-in panel and focuses the email
        // box.
        ShowScreen();
    }
}
