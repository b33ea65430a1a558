/*
 * Tests for signing in. A missing email alerts and stays on MainPage, and a good sign-in fills
 * LoadingPage1's account, outage and last-name lists and stores the company details, then each
 * menu entry leads to its page. A wrong password or maintenance must leave the navigation stack
 * holding only MainPage.
 */
namespace NorleNia.Tests;

public class SignInTests : AppSession
{
    [Fact]
    public void SigningInLoadsTheAccountsAndOpensTheMenu()
    {
        Assert.Contains("ALERT Alert: Email address is missing!", Run("tap Sign In"));
        Assert.Contains("=== MainPage", Run("answer"));

        var home = SignIn();

        Assert.Contains("Welcome, jane@example.com!", home);
        Assert.Equal(new[] { "1001", "1002" }, LoadingPage1.accounts);
        // Only 1001 is outage-eligible, which matches the accounts list offering Report Outage on
        // row 1 alone.
        Assert.Equal(new[] { "1001" }, LoadingPage1.OutageList);
        Assert.Equal(new[] { "Doe", "Doe" }, LoadingPage1.LastNameList);
        Assert.Equal("Norle Electric Cooperative", Stored("CompanyName"));
        Assert.Equal("555-0100", Stored("CompanyPhone1"));
        Assert.Equal("555-0199", Stored("UtilityPhone"));
        Assert.Equal("memberservices@norle.localhost", Stored("EmaillAddress"));
        Assert.Contains("=== AccountView", Run("menu", "tap Accounts"));
        Assert.Contains("=== PayAccounts", Run("menu", "tap Pay Bill"));
        Assert.Contains("=== OutageAccounts", Run("menu", "tap Report Outage"));
        Assert.Contains("=== LogoPage", Run("menu", "tap Home"));
        Assert.Contains("=== MainPage", Run("menu", "tap Sign Out"));
    }

    [Fact]
    public void AWrongPasswordReturnsToSignIn()
    {
        Assert.Contains("ALERT Sign In Failed", SignIn(password: "wrong"));
        Assert.Contains("(NavigationPage[1] > MainPage)", Run("answer"));
    }

    [Fact]
    public void SignInDuringMaintenanceReturnsToSignIn()
    {
        ChangeData(data => data["maintenance"] = true);
        Assert.Contains("ALERT Error: Our servers are currently under maintenance!", SignIn());
        Assert.Contains("(NavigationPage[1] > MainPage)", Run("answer"));
    }
}
