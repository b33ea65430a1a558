/*
 * Tests for reporting an outage from the menu's Report Outage list. That list offers only eligible
 * accounts, so 1002 must be absent before row 1 is chosen. The tests check the stored account, the
 * problem and code sent to the service, and the alerts for no problem picked or a failed call.
 */
using NorleNia.Helpers;

namespace NorleNia.Tests;

public class OutageTests : AppSession
{
    string ReportOutagePage()
    {
        SignIn();
        Assert.DoesNotContain("1002", Run("menu", "tap Report Outage"));
        return Run("select 1");
    }

    [Fact]
    public void AnOutageIsReportedWithTheAccountTheProblemAndItsCode()
    {
        Assert.Contains("Account:  1001", ReportOutagePage());
        Assert.Equal("1001", Stored("Identifier0"));

        Run("tap Report Outage", "answer Flickering Lights");
        Assert.Contains("ALERT Success: Your outage has been reported!", Run("answer Yes"));
        Assert.Contains("[server] reportOutage 1001 'Flickering Lights' code 3 -> callId", Opened.ToString());
        Assert.Contains("=== LogoPage", Run("answer"));
    }

    [Fact]
    public void NoProblemPickedAsksForOne()
    {
        ReportOutagePage();

        // Going back from the problem sheet picks nothing, which must raise the pick-a-problem
        // error.
        Assert.Contains("ALERT Error: ** Please make sure that you have picked an outage problem", Run("tap Report Outage", "back"));
    }

    [Fact]
    public void AFailedReportGivesTheOfficePhone()
    {
        ReportOutagePage();
        VarCode.AppUrl = "http://localhost:5093/ats";

        var screen = Run("tap Report Outage", "answer No Power", "answer Yes");

        Assert.Contains("ALERT Error: There was a problem reporting your outage!", screen);
        Assert.Contains("You may also call 555-0100 to report your outage", screen);
    }
}
