/*
 * Tests for paying a bill: choose a row from the menu's Pay Bill list, enter an amount, then tap
 * Next to reach the fee and total. They check the owed, credit or zero balance wording and the
 * amount limits and prepaid minimum. Maintenance, a missing last payment, a disconnected account
 * and a failed fee reply must each end in an alert and a return to another page.
 */
using System.Text.Json.Nodes;
using NorleNia.Helpers;

namespace NorleNia.Tests;

public class PaymentTests : AppSession
{
    string PayNow(int row, string email = "jane@example.com", string password = "Power123")
    {
        SignIn(email, password);
        return Run("menu", "tap Pay Bill", $"select {row}");
    }

    [Fact]
    public void AGoodAmountGoesOnToTheFeeAndTotal()
    {
        var screen = PayNow(1);
        Assert.Contains("You currently owe $142.37 on account 1001.", screen);
        Assert.Contains("You have a past due amount of $38.50", screen);

        // A $50.00 payment with a $1.50 fee shows $51.50, so the total is the amount plus the fee.
        screen = Run("type Total 50", "tap Next");

        Assert.Contains("=== PayNow1", screen);
        Assert.Contains("Payment Amount:  $50.00", screen);
        Assert.Contains("Convenience Fee:  $1.50", screen);
        Assert.Contains("Total:  $51.50", screen);
    }

    [Fact]
    public void MaintenanceStopsThePayment()
    {
        SignIn();
        ChangeData(data => data["maintenance"] = true);

        Assert.Contains("ALERT Error: Our servers are currently under maintenance!", Run("menu", "tap Pay Bill", "select 1"));
        Assert.Contains("=== LogoPage", Run("answer"));
    }

    [Fact]
    public void AmountsOutsideTheLimitsOrBelowThePrepaidMinimumAreRefused()
    {
        Assert.Contains("You currently have a credit of $25.40 on account 1002.", PayNow(2));

        // Each refused amount leaves an alert open, so every retry answers it first. An empty box,
        // 0.50, 3000.01 and non-numeric text all get the same limits message.
        Assert.Contains("ALERT Error: Payment amount must be greater than $1 and less than $3000.", Run("tap Next"));
        foreach (var amount in new[] { "0.50", "3000.01", "abc" })
        {
            Run("answer");
            Assert.Contains("ALERT Error: Payment amount must be greater than $1 and less than $3000.", Run($"type Total {amount}", "tap Next"));
        }
        Run("answer");
        Assert.Contains("ALERT Error: Payment amount must be greater than the required mimimum payment of:  $20.00.", Run("type Total 19.99", "tap Next"));
    }

    /// <summary>
    /// A prepaid account reads a negative amount as owed, while a postpaid account reads it as a
    /// credit. Zero reads as a zero balance for both, and the amount is printed as given, sign
    /// included.
    /// </summary>
    [Theory]
    [InlineData("Y", "-12.00", "You currently owe $-12.00 on account 1002.")]
    [InlineData("Y", "0.00", "You currently have a zero balance on account 1002.")]
    [InlineData("N", "-12.00", "You currently have a credit of $-12.00 on account 1002.")]
    [InlineData("N", "0.00", "You currently have a zero balance on account 1002.")]
    public void TheBalanceTextFollowsThePrepaidAndPostpaidSigns(string prepaid, string amount, string text)
    {
        ChangeData(data =>
        {
            var details = data["accounts"]!["1002"]!["details"]!;
            details["isPrepaidYN"] = prepaid;
            details["prepaidBalance"] = amount;
            details["balance"] = amount;
            details["pastDueAmount"] = amount;
        });

        Assert.Contains(text, PayNow(2));
    }

    [Fact]
    public void AnAccountReplyWithoutALastPaymentReturnsToTheMenu()
    {
        ChangeData(data =>
        {
            data["accounts"]!["1001"]!["details"]!["lastPaymentAmount"] = "";
            data["accounts"]!["1001"]!["details"]!["lastPaymentDate"] = "";
        });

        Assert.Contains("ALERT Alert: There was a problem processing your request.", PayNow(1));
        Assert.Contains("=== LogoPage", Run("answer"));
    }

    [Fact]
    public void ADisconnectedAccountIsTurnedAway()
    {
        var screen = PayNow(1, "sam@example.com", "Sunny456");

        Assert.Contains("ALERT Error: Your account is disconnected and you are unable to make a payment through the app at this time, please contact our office at 555-0199", screen);
        Assert.Contains("=== PayAccounts", Run("answer"));
    }

    /// <summary>
    /// AnswerOnce serves one reply carrying status 500 in its body, and the using declaration
    /// closes the listener when the test ends.
    /// </summary>
    [Fact]
    public void AFeeServiceFailureReturnsToTheMenu()
    {
        using var feeService = AnswerOnce("http://localhost:5094/", "{\"statuscode\":\"500\"}");
        VarCode.SEDCFee = "http://localhost:5094/";
        PayNow(1);

        Assert.Contains("ALERT Error: There was an issue connecting to the payment processor.", Run("type Total 50", "tap Next"));
        Assert.Contains("=== LogoPage", Run("answer"));
    }
}
