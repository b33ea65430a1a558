/*
 * Tests for the accounts list, reached by signing in and choosing Accounts from the side menu.
 * Each test reads the screen text that Run returns and checks which buttons each row offers. It
 * then follows row taps and button taps to the dashboard, payment, the outage prompts, and the
 * call, contact, menu and leave actions. Where the screen alone does not show the result, it
 * checks stored keys or the captured console.
 */
using NorleNia.Helpers;

namespace NorleNia.Tests;

public class AccountViewTests : AppSession
{
    string Accounts()
    {
        SignIn();
        return Run("menu", "tap Accounts");
    }

    /// <summary>
    /// Finds the one screen line for a numbered row by its leading "N. " after trimming
    /// indentation. Single throws if no line or several lines start that way, so a missing or
    /// doubled row fails the test.
    /// </summary>
    static string Row(string screen, int number) =>
        screen.Split('\n').Single(line => line.TrimStart().StartsWith(number + ". "));

    [Fact]
    public void RowsShowEachAccountAndOnlyEligibleOnesOfferOutageReports()
    {
        var screen = Accounts();

        Assert.Contains("1001 | Jane Doe | Address: 12 Maple Lane, Norle, NS 55501 | Account Type Residential | Meter Number M-100101 | Electric | [button Details] | [button Pay] | [button Report Outage]", Row(screen, 1));
        Assert.DoesNotContain("Report Outage", Row(screen, 2));
    }

    [Fact]
    public void TappingARowOrItsDetailsButtonOpensThatAccountsDashboard()
    {
        Accounts();

        // Both routes, tapping the account number and tapping Details, must leave the chosen
        // account stored under Identifier0. The test checks this after each route.
        Assert.Contains("Due Date:  Prepaid Account", Run("tap 1002"));
        Assert.Equal("1002", Stored("Identifier0"));
        Run("back");
        Assert.Contains("Account:  1001", Run("tap Details 1"));
        Assert.Equal("1001", Stored("Identifier0"));
    }

    [Fact]
    public void PayLoadsTheAccountAndGoesOnToPayment()
    {
        Accounts();

        var screen = Run("tap Pay 1", "answer");

        Assert.Contains("=== PayNow0", screen);
        Assert.Contains("You currently owe $142.37 on account 1001.", screen);
    }

    [Fact]
    public void ReportingAnOutageAsksForTheProblemAndTheBreakerCheck()
    {
        Accounts();

        // Cancel on the problem sheet must end the flow with no alert. No on the breaker question
        // returns to the accounts list, and only Yes sends the report.
        Assert.Contains("ACTION SHEET Select Problem: [Cancel] [No Power]", Run("tap Report Outage 1"));
        Assert.DoesNotContain("ALERT", Run("answer Cancel"));
        Run("tap Report Outage 1", "answer Line Down");
        Assert.Contains("=== AccountView", Run("answer No"));
        Run("tap Report Outage 1", "answer Line Down");
        Assert.Contains("ALERT Success: Your outage has been reported!", Run("answer Yes"));
        Assert.Contains("=== LogoPage", Run("answer"));
    }

    [Fact]
    public void TheOtherButtonsCallContactOpenTheMenuOrLeave()
    {
        Accounts();

        Run("tap Call");
        Assert.Contains("[phone opens] " + VarCode.ContactNumber, Opened.ToString());
        Assert.Contains("=== EmailPage", Run("tap Contact"));
        Run("back");
        Assert.Contains("MenuPage(menu open)", Run("tap Menu"));
        Run("back");
        Assert.Contains("=== LogoPage", Run("tap Cancel"));
        Assert.Contains("=== LogoPage", Run("menu", "tap Accounts", "tap Home"));
    }
}
