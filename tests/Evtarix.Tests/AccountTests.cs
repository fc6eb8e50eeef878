namespace Evtarix.Tests;

public class AccountTests : Harness
{
    [Fact]
    public void StartsOnSignInWithoutASavedSession()
    {
        var form = Open();
        Assert.True(Get<Panel>(form, "_signIn").Visible);
        Assert.False(Get<Panel>(form, "_home").Visible);
    }

    [Fact]
    public void SignInShowsTheAccountOnTheHomeScreen()
    {
        var form = SignIn("trial@example.com");
        Assert.True(Get<Panel>(form, "_home").Visible);
        Assert.Equal("Tess Trial", Text(form, "_account"));
        Assert.Equal("Pro", Text(form, "_plan"));
        Assert.Equal("Pro (not started)", Text(form, "_planVal"));
        Assert.NotNull(Store.Load().Token);
    }

    [Fact]
    public void SignInFailuresStayOnSignIn()
    {
        var form = SignIn("trial@example.com", "wrong");
        Assert.Equal("Wrong email or password.", Text(form, "_signInMsg"));

        // An empty field sends nothing, so the last message stays.
        Get<Field>(form, "_email").Box.Text = " ";
        Press(form, "_signInBtn");
        Assert.Equal("Wrong email or password.", Text(form, "_signInMsg"));
        Assert.True(Get<Panel>(form, "_signIn").Visible);
        Assert.Null(Store.Load().Token);
    }

    [Theory]
    [InlineData("trial@example.com", "Start your free trial", "Pro (not started)")]
    [InlineData("noplan@example.com", "Choose a plan", "Basic (not started)")]
    [InlineData("pastdue@example.com", "Your last payment didn't go through", "Pro (ended)")]
    [InlineData("ended@example.com", "Your trial or subscription has ended", "Pro (ended)")]
    [InlineData("unconfirmed@example.com", "Confirm your email first", "Pro (not started)")]
    [InlineData("paused@example.com", "Your account is paused", "Pro (ended)")]
    public void EachBlockedStateShowsItsMessageAndConnectRegistersNothing(string email, string message, string plan)
    {
        var form = SignIn(email);
        Assert.StartsWith(message, Text(form, "_homeMsg"));
        Assert.Equal(plan, Text(form, "_planVal"));

        Press(form, "_power");
        Assert.StartsWith(message, Text(form, "_homeMsg"));
        Assert.Equal("Not connected", Text(form, "_status"));
        Assert.Equal(0, DeviceCount());
        Assert.False(Store.HasConfig);
    }

    [Fact]
    public void PasswordResetAsksTheServiceAndGoesBack()
    {
        var form = Open();
        ClickLink(form, "_forgotLink");
        Assert.Equal("Send reset link", Text(form, "_signInBtn"));

        Get<Field>(form, "_email").Box.Text = "trial.example.com";
        Press(form, "_signInBtn");
        Assert.Equal("Enter the email you signed up with.", Text(form, "_signInMsg"));

        Get<Field>(form, "_email").Box.Text = "trial@example.com";
        Press(form, "_signInBtn");
        Assert.Equal("If an account exists for that email, a reset link is on its way. Check your inbox.", Text(form, "_signInMsg"));

        ClickLink(form, "_backLink");
        Assert.Equal("Sign in", Text(form, "_signInBtn"));
        Assert.True(Get<Field>(form, "_password").Visible);
    }

    [Fact]
    public void ASavedSessionLoadsTheAccountAtStart()
    {
        SignIn("pastdue@example.com").Close();
        var form = Open();
        Assert.True(Get<Panel>(form, "_home").Visible);
        Until(() => Text(form, "_account") == "Pat Pastdue");
        Assert.StartsWith("Your last payment didn't go through", Text(form, "_homeMsg"));
    }

    [Fact]
    public void ARejectedTokenReturnsToSignIn()
    {
        SignIn("trial@example.com").Close();
        RestartService();
        var form = Open();
        Until(() => Get<Panel>(form, "_signIn").Visible);
        Assert.Equal("Please sign in again.", Text(form, "_signInMsg"));
        Assert.Null(Store.Load().Token);
    }
}
