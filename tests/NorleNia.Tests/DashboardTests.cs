/*
 * Tests for the account dashboard, opened by signing in, choosing Accounts from the menu and
 * selecting a numbered row. Screen text is checked for balances, dates, the usage chart and
 * alerts. Shown reads the visible page's binding context to check the balance colour.
 * ChangeAccount and ChangeData restart the service with edited data, so each edit has to come
 * before Dashboard is called unless a test means to change a later reply.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorleNia.Helpers;
using Xamarin.Forms;

namespace NorleNia.Tests;

public class DashboardTests : AppSession
{
    string Dashboard(int row)
    {
        SignIn();
        return Run("menu", "tap Accounts", $"select {row}");
    }

    /// <summary>
    /// Casts the binding context of whatever page is on top, so this throws if the dashboard is not
    /// showing. Running it through OnUiThread keeps the read on the page's own thread.
    /// </summary>
    AccountsViewModelA Shown => Phone.OnUiThread(() => (AccountsViewModelA)Phone.VisiblePage.BindingContext);

    /// <summary>
    /// Edits the entry under the data's accounts object for one account number and restarts the
    /// service. A missing key hands null to the edit, which then fails.
    /// </summary>
    void ChangeAccount(string account, Action<JsonNode> change) => ChangeData(data => change(data["accounts"]![account]!));

    [Fact]
    public void OpeningShowsTheAccountItsUsageAndThePastDueAlert()
    {
        var screen = Dashboard(1);

        Assert.Contains("Due Date:  12/28/2026", screen);
        Assert.Contains("Total Balance:  142.37", screen);
        Assert.Contains("Last Payment Date:  11/20/2026", screen);
        Assert.Contains("Last Payment:  $96.12", screen);
        Assert.Contains("[button View Bill]", screen);
        // Chart bars are separated by " | ", so twelve pieces means twelve months.
        Assert.Equal(12, screen.Split('\n').Single(l => l.StartsWith("chart: ")).Split(" | ").Length);
        Assert.Contains("ALERT Past Due Payment: You have a past due amount of $38.50 that must be paid by 5pm", screen);
        Assert.Equal(Color.DarkRed, Shown.textcolor);
    }

    [Fact]
    public void AShortUsageHistoryIsPaddedToTwelveMonths()
    {
        var chart = Dashboard(2).Split('\n').Single(l => l.StartsWith("chart: "));

        // Account 2's short history must come out as twelve entries, with at least the first seven
        // being XXX 1 filler.
        Assert.StartsWith("chart: XXX 1 | XXX 1 | XXX 1 | XXX 1 | XXX 1 | XXX 1 | XXX 1 | ", chart);
        Assert.Equal(12, chart.Split(" | ").Length);
    }

    [Fact]
    public void ViewBillOpensTheNewestBillOfTheLastMonth()
    {
        Dashboard(1);
        // The bare answer dismisses the past-due alert that account 1001 raises on opening, so the
        // button can then be tapped.
        Run("answer", "tap View Bill");

        Assert.Contains(VarCode.BaseUrl + "bills/1001-A.pdf", Opened.ToString());
    }

    [Fact]
    public void ViewBillWithoutABillInTheLastMonthSaysSo()
    {
        // Moving the only listed bill back 35 days leaves none in the last month, so no browser
        // line may appear.
        ChangeAccount("1001", account => account["bills"]![0]!["daysAgo"] = 35);
        Dashboard(1);

        Assert.Contains("ALERT Error: No Bill Files Found.", Run("answer", "tap View Bill"));
        Assert.DoesNotContain("[browser opens]", Opened.ToString());
    }

    [Fact]
    public void UsageOpensTheAccountsUsagePageOrSaysItIsComing()
    {
        Dashboard(1);
        Run("answer", "tap Usage");
        Assert.Contains("[browser opens] http://localhost:5080/usage/1001", Opened.ToString());

        // Account 2 has no usage page, so the same button gives the coming-soon alert instead.
        Assert.Contains("ALERT Alert: New feature available soon", Run("tap Accounts", "select 2", "tap Usage"));
    }

    [Fact]
    public void AccountManagementOpensThePortalWithANewSession()
    {
        Dashboard(1);
        Run("answer", "tap Account Management");

        // The session id is 36 hex-or-hyphen characters, the text form of a GUID. It sits directly
        // after LoginURL and is followed by the account number.
        Assert.Matches(Regex.Escape(VarCode.LoginURL) + "[0-9a-f-]{36}&accountno=1001", Opened.ToString());
    }

    [Fact]
    public void AccountManagementSendsAPasswordWithAQuoteIntact()
    {
        ChangeData(data => data["users"]![0]!["password"] = "Pow\"er123");
        SignIn(password: "Pow\"er123");
        Run("menu", "tap Accounts", "select 1", "answer", "tap Account Management");

        Assert.Matches(Regex.Escape(VarCode.LoginURL) + "[0-9a-f-]{36}&accountno=1001", Opened.ToString());
    }

    [Fact]
    public void ReportOutageIsOfferedOnlyForEligibleAccountsAndReports()
    {
        Assert.DoesNotContain("Report Outage", Dashboard(2));
        Run("tap Accounts", "select 1", "answer", "tap Report Outage", "answer No Power");

        Assert.Contains("ALERT Success: Your outage has been reported!", Run("answer Yes"));
        Assert.Contains("=== NewDashBoard", Run("answer"));

        // a later report that the service does not take is not counted as the earlier success
        ChangeData(data => data["accounts"]!.AsObject().Remove("1001"));
        Assert.Contains("ALERT Error: There was a problem reporting your outage!", Run("tap Report Outage", "answer No Power", "answer Yes"));
    }

    [Fact]
    public void TheOtherButtonsOpenTheirPages()
    {
        Dashboard(1);
        Run("answer");

        Run("tap Outage Map", "tap Call");
        Assert.Contains("[browser opens] " + VarCode.OutageUrl, Opened.ToString());
        Assert.Contains("[phone opens] " + VarCode.ContactNumber, Opened.ToString());
        Assert.Contains("=== PayNow0", Run("tap Pay"));
        Assert.Contains("=== NotificationPage", Run("back", "tap Alerts"));
        Assert.Contains("=== Messaging", Run("back", "tap Messages"));
        Assert.Contains("=== EmailPage", Run("back", "tap Contact"));
        Assert.Contains("=== AccountView", Run("back", "tap Accounts"));
        Assert.Contains("MenuPage(menu open)", Run("select 1", "answer", "tap Menu"));
        Assert.Contains("=== LogoPage", Run("back", "tap Cancel"));
    }

    /// <summary>
    /// Each row gives balance, past-due amount and draft flag, then the expected total and whether
    /// the past-due alert shows. A 0.00 balance with 40.00 past due shows 40.00, and a drafted
    /// account (Y) or a zero past due raises no alert.
    /// </summary>
    [Theory]
    [InlineData("120.50", "40.00", "N", "120.50", true)]
    [InlineData("0.00", "40.00", "N", "40.00", true)]
    [InlineData("40.00", "40.00", "Y", "40.00", false)]
    [InlineData("15.00", "0.00", "N", "15.00", false)]
    public void TheTotalIsTheBalanceOrThePastDueAmountAndOnlyUndraftedPastDueAlerts(string balance, string pastDue, string draftFlag, string total, bool alerted)
    {
        ChangeAccount("1001", account =>
        {
            account["details"]!["balance"] = balance;
            account["details"]!["pastDueAmount"] = pastDue;
            account["details"]!["draftFlag"] = draftFlag;
        });

        var screen = Dashboard(1);

        Assert.Contains("Total Balance:  " + total, screen);
        Assert.Equal(alerted, screen.Contains("ALERT Past Due Payment"));
    }

    /// <summary>
    /// For account 1002, prepaid shows red for a -5.00 prepaid balance and green for 25.40, and
    /// hides View Bill. Postpaid with a zero balance is green and offers the bill.
    /// </summary>
    [Theory]
    [InlineData("Y", "-5.00", "0.00", "DarkRed", false)]
    [InlineData("Y", "25.40", "0.00", "DarkGreen", false)]
    [InlineData("N", "0.00", "0.00", "DarkGreen", true)]
    public void PrepaidAndPostpaidBalancesTakeTheirColourAndBillButton(string prepaid, string prepaidBalance, string balance, string colour, bool bill)
    {
        ChangeAccount("1002", account =>
        {
            account["details"]!["isPrepaidYN"] = prepaid;
            account["details"]!["prepaidBalance"] = prepaidBalance;
            account["details"]!["balance"] = balance;
        });

        var screen = Dashboard(2);

        Assert.Equal((Color)typeof(Color).GetField(colour)!.GetValue(null)!, Shown.textcolor);
        Assert.Equal(bill, screen.Contains("[button View Bill]"));
        Assert.Equal(prepaid == "Y", screen.Contains("Due Date:  Prepaid Account"));
    }
}
