/*
 * Covers Strings: a language with no text file of its own switches to English, every key listed
 * resolves to non-blank text, and Format puts each given value into its key's text.
 */
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class StringsTests
{
    [Fact]
    public void ALanguageWithoutAFileFallsBackToEnglish()
    {
        // Both results show the switch: Language reports en rather than de-AT, and Continue gives
        // the English word.
        var strings = new Strings("de-AT");
        Assert.Equal("en", strings.Language);
        Assert.Equal("Continue", strings["Continue"]);
    }

    [Fact]
    public void EveryKeyThatTheProgramUsesResolves()
    {
        var strings = new Strings("en");
        // The key doubles as the assertion message, so a failing run names the key whose text is
        // missing or blank.
        foreach (string key in new[] {
            "Activated", "AvailableRequests", "Back", "BasicInfo", "CheckFollowUp", "CheckRequests", "ChooseRequest", "CleanupFailed",
            "Close", "ClosePendingPreparation", "CloseQuestion", "ClosingSupport", "ComputerInformation", "Connected", "Connecting",
            "ConnectionDelayed", "ConnectionEndedBeforeReady", "ConnectionUnknown", "Consent", "Continue", "DataNotice", "Ended", "Expired",
            "Failure", "FindRequestsFailed", "FindingRequests", "InvalidCode", "LoadingRequest", "ManualSupportCode", "NoRequests",
            "NotActivated", "NotProvided", "PreparationElapsed", "PreparationNotice", "Prepare", "Preparing", "PreparingConnection",
            "Present", "Preview", "PrivacyPolicy", "Progress", "RateLimited", "Ready", "RefreshResult", "Remaining", "RequestChoice",
            "RequestSummary", "ResultNotResolved", "ResultPending", "ResultResolved", "ResultRestartNo", "ResultRestartUnknown",
            "ResultRestartYes", "ResultUnavailable", "ResultUnknown", "ResultVerify", "Start", "Starting", "Stop", "SupportCode",
            "SupportCodeHint", "SupportResult", "Task", "Title", "TranslationNotice", "TranslationUnavailable", "Unavailable", "Unknown",
            "VerifyingConnection", "InstallingComponents", "CreatingAccount", "CreatingKeys" })
            Assert.False(string.IsNullOrWhiteSpace(strings[key]), key);
    }

    /// <summary>
    /// Each count is the number of values passed to Format for that key, so a placeholder that is
    /// never filled fails the check.
    /// </summary>
    [Theory]
    [InlineData("RequestChoice", 3)]
    [InlineData("PreparationElapsed", 1)]
    [InlineData("BasicInfo", 6)]
    [InlineData("RequestSummary", 5)]
    [InlineData("Remaining", 1)]
    public void FormatFillsEveryPlaceholder(string key, int count)
    {
        // Each value is distinct text such as "<value 0>" and "<value 1>", so a text that repeats
        // one placeholder and skips another still fails the Contains loop.
        var values = new object[count];
        for (int index = 0; index < count; index++) values[index] = "<value " + index + ">";
        string text = new Strings("en").Format(key, values);
        foreach (object value in values) Assert.Contains((string)value, text);
    }
}
