/*
 * Tests for the three sign-up steps: account number and last four of the SSN, then email and a
 * confirmed password, then a secret question and answer. UpToSignUpThree walks the first two steps
 * for account 3001 with the given SSN digits. The tests check each step's missing or mismatched
 * entries and that the question list is not doubled. They also check that a wrong SSN or a reply
 * without a status fails registration.
 */
using NorleNia.Helpers;

namespace NorleNia.Tests;

public class SignUpTests : AppSession
{
    string UpToSignUpThree(string ssn)
    {
        Run("tap Sign Up", "type Account 3001", $"type Verification {ssn}", "tap Next");
        return Run("type Email alex@example.com", "type Password Ridge789", "type Confirm Ridge789", "tap Next");
    }

    [Fact]
    public void ANewUserRegistersAndCanThenSignIn()
    {
        Assert.Contains("options: 1) What was the name of your first pet? | 2) In what town were you born?", UpToSignUpThree("4321"));
        // The second step keeps its entries in SignUpTwo's statics, which are read here directly.
        Assert.Equal("alex@example.com", SignUpTwo.EmailAddress);
        Assert.Equal("Ridge789", SignUpTwo.NewPassword);
        Assert.Contains("ALERT Alert: Please Make Sure That You Have Selected A Secret Question", Run("tap Submit"));

        Run("answer", "pick 2", "type Answer Norle");
        Assert.Contains("ALERT Thank You: You have successfully registered", Run("tap Submit"));
        Assert.Contains("[server] registerOAUser 3001 alex@example.com question 2 -> Success", Opened.ToString());
        Run("answer");

        SignIn("alex@example.com", "Ridge789");
        Assert.Contains("1. 3001 | Alex Moreau", Run("menu", "tap Accounts"));
    }

    [Fact]
    public void FetchingTheQuestionsAgainListsThemOnce()
    {
        // Going back and pressing Next again fetches the questions a second time, and the list
        // must still stop at four entries.
        Run("tap Sign Up", "type Account 3001", "type Verification 4321", "tap Next", "back", "tap Next");
        var screen = Run("type Email alex@example.com", "type Password Ridge789", "type Confirm Ridge789", "tap Next");

        Assert.Contains("4) What was the make of your first car?", screen);
        Assert.DoesNotContain("| 5)", screen);
    }

    [Fact]
    public void AReplyWithoutAStatusFailsEvenAfterAnEarlierSuccess()
    {
        UpToSignUpThree("4321");
        // A first registration succeeds here, so the failure below shows that the earlier success
        // does not count toward the next reply.
        Run("pick 2", "type Answer Norle", "tap Submit", "answer");
        UpToSignUpThree("4321");
        // The reply carries a message but no status element, and only the first call gets it.
        using var registration = AnswerOnce("http://localhost:5095/", "<registerOAUserResponse><statusMsg>busy</statusMsg></registerOAUserResponse>");
        VarCode.AppUrl = "http://localhost:5095/";

        Assert.Contains("ALERT Error: Registration Failed!", Run("pick 2", "type Answer Norle", "tap Submit"));
    }

    [Fact]
    public void AWrongSsnFailsTheRegistration()
    {
        UpToSignUpThree("9999");

        Assert.Contains("ALERT Error: Registration Failed!", Run("pick 1", "type Answer Rex", "tap Submit"));
        Assert.Contains("(NavigationPage[1] > MainPage)", Run("answer"));
    }

    [Fact]
    public void EachStepChecksItsEntries()
    {
        Assert.Contains("ALERT Alert: Account number is missing!", Run("tap Sign Up", "tap Next"));
        Assert.Contains("ALERT Alert: Last 4 of SSN is missing!", Run("answer", "type Account 3001", "tap Next"));
        Run("answer", "type Verification 4321", "tap Next");

        Assert.Contains("ALERT Alert: Email address is missing!", Run("tap Next"));
        Assert.Contains("ALERT Alert: Password is missing!", Run("answer", "type Email alex@example.com", "tap Next"));
        Assert.Contains("ALERT Alert: Passwords do not match!", Run("answer", "type Password Ridge789", "type Confirm Ridge788", "tap Next"));
        // After picking question 3, going back to step two and forward again, the pick is still
        // held in SignUpThree.secretAnswerId.
        Assert.Contains("=== SignUpThree", Run("answer", "type Confirm Ridge789", "tap Next", "pick 3", "tap Back", "tap Next"));
        Assert.Equal("3", global::NorleNia.SignUpThree.secretAnswerId);
        Assert.Contains("(NavigationPage[1] > MainPage)", Run("tap Cancel"));
    }
}
