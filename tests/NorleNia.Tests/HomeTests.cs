/*
 * Tests for the home greeting, the dashboard's Messages, Contact and Alerts buttons, and the app
 * theme. Dashboard signs in and opens account 1 with its opening alert answered. Failures are
 * caused by pointing a VarCode address at localhost:5093, where no listener is set up, so the
 * app's call cannot complete.
 */
using System.Net;
using NorleNia.Helpers;
using NorleNia.Phone;
using Xamarin.Forms;

namespace NorleNia.Tests;

public class HomeTests : AppSession
{
    string Dashboard()
    {
        SignIn();
        return Run("menu", "tap Accounts", "select 1", "answer");
    }

    [Fact]
    public void HomeGreetsTheSignedInUser()
    {
        Assert.Contains("=== LogoPage \"Home\"", SignIn());
        Assert.Contains("Welcome, jane@example.com!", Phone.Screen());
    }

    [Fact]
    public void MessagesShowTheNewsNewestFirst()
    {
        Dashboard();

        var screen = Run("tap Messages");

        Assert.Contains("Hello, jane@example.com", screen);
        Assert.Contains("1. Winter Savings Tips", screen);
        Assert.Contains("2. Right-of-Way Clearing", screen);
        Assert.Contains("3. Annual Meeting", screen);
    }

    [Fact]
    public void ContactSendsTheMessageOrAsksForOne()
    {
        Dashboard();
        Run("tap Contact");

        Assert.Contains("ALERT Alert: Please enter a message to send.", Run("tap Send"));
        // The service's [server] lines land in the same captured console. Their absence here shows
        // that an empty message was never sent.
        Assert.DoesNotContain("[server] mail", Opened.ToString());
        Assert.Contains("ALERT Message Sent", Run("answer", "type Message My bill looks high", "tap Send"));
        Assert.Contains("[server] mail contactEmail -> messageId 1", Opened.ToString());
        Assert.Contains("=== NewDashBoard", Run("answer"));
    }

    [Fact]
    public void AMailServiceFailureSaysSo()
    {
        Dashboard();
        VarCode.Mailurl = "http://localhost:5093/mail";

        Assert.Contains("ALERT Error: There was a problem sending your message!", Run("tap Contact", "type Message Hello", "tap Send"));
    }

    [Fact]
    public void AlertsOpenTheAccountsNotificationsWithANewSession()
    {
        Dashboard();
        Run("tap Alerts");

        Assert.Matches(System.Text.RegularExpressions.Regex.Escape(VarCode.NotificationURL) + "[0-9a-f-]{36}&accountno=1001", Opened.ToString());
    }

    [Fact]
    public void AlertsWithoutASessionSaySo()
    {
        Dashboard();
        VarCode.AppUrl = "http://localhost:5093/ats";

        Assert.Contains("ALERT Alert: There was a problem processing your request.", Run("tap Alerts"));
    }

    [Theory]
    [InlineData(OSAppTheme.Light, "#F4F7F5")]
    [InlineData(OSAppTheme.Dark, "#121212")]
    public void TheAppTakesTheThemeThePhoneAsksFor(OSAppTheme theme, string background)
    {
        // Starts a second app of its own, with the theme set first, apart from the session's
        // Phone. It is disposed here so it does not outlive the test.
        PhoneHost.RequestedTheme = theme;
        var phone = PhoneHost.Start(() => new App());

        Assert.Equal(Color.FromHex(background), phone.OnUiThread(() => phone.VisiblePage.BackgroundColor));
        phone.Dispose();
    }
}
