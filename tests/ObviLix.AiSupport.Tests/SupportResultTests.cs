/*
 * Tests SupportResult.Parse, which turns a session's final_result into the id, status key and text
 * that the program shows, or into null when any rule fails. Session() builds one valid, completed
 * result, and each refused case breaks a single rule in it.
 */
using System;
using System.Collections.Generic;
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class SupportResultTests
{
    private static Dictionary<string, object> Session() => new()
    {
        ["task_id"] = 7,
        ["task_status"] = "completed",
        ["final_result"] = new Dictionary<string, object>
        {
            ["status"] = "available", ["schema_version"] = 1, ["language"] = "en", ["id"] = 12, ["task_id"] = 7,
            ["resolution"] = "resolved", ["restart_required"] = "no",
            ["summary"] = "Updated the driver.", ["verification"] = "The device works.", ["next_steps"] = "None."
        }
    };

    [Fact]
    public void ACompleteResultJoinsItsSectionsAndTheRestartAdvice()
    {
        var strings = new Strings("en");
        var result = SupportResult.Parse(Session(), strings);
        Assert.NotNull(result);
        Assert.Equal(12, result.Id);
        Assert.Equal("ResultResolved", result.StatusKey);
        string gap = Environment.NewLine + Environment.NewLine;
        // The text joins the summary, the verification, the next steps and the restart advice for
        // "no", with a blank line between each.
        Assert.Equal("Updated the driver." + gap + "The device works." + gap + "None." + gap + strings["ResultRestartNo"], result.Text);
    }

    /// <summary>
    /// Each pair changes one key of final_result, or of the session itself when the key starts with
    /// "session.". Everything else stays valid, so each null result comes from that one change. For
    /// example, task_id 8 differs from the session's 7, and language de differs from the en Strings
    /// passed in.
    /// </summary>
    public static IEnumerable<object?[]> Refused() => new[]
    {
        new object?[] { "status", "pending" },
        new object?[] { "schema_version", 2 },
        new object?[] { "language", "de" },
        new object?[] { "id", 0 },
        new object?[] { "task_id", 8 },
        new object?[] { "resolution", "fixed" },
        new object?[] { "restart_required", "maybe" },
        // Resolved requires that no restart is needed.
        new object?[] { "restart_required", "yes" },
        new object?[] { "summary", " " },
        new object?[] { "verification", null },
        new object?[] { "next_steps", 5 },
        new object?[] { "summary", new string('x', 3001) },
        // Resolved and verify outcomes need the task completed.
        new object?[] { "session.task_status", "in_progress" },
        new object?[] { "session.task_id", "seven" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void ResultsThatBreakARuleAreRefused(string key, object? value)
    {
        var session = Session();
        var result = (Dictionary<string, object>)session["final_result"];
        // Substring(8) strips the eight characters of "session.". A null value, as in the
        // verification case, is stored as null; the ! only satisfies nullable checking.
        if (key.StartsWith("session.")) session[key.Substring(8)] = value!;
        else result[key] = value!;
        Assert.Null(SupportResult.Parse(session, new Strings("en")));
    }

    [Fact]
    public void AVerifyOutcomeAlsoNeedsTheTaskCompleted()
    {
        var session = Session();
        ((Dictionary<string, object>)session["final_result"])["resolution"] = "pending_verification";
        Assert.Equal("ResultVerify", SupportResult.Parse(session, new Strings("en"))!.StatusKey);
        session["task_status"] = "in_progress";
        Assert.Null(SupportResult.Parse(session, new Strings("en")));
        // A result that was not resolved needs neither.
        ((Dictionary<string, object>)session["final_result"])["resolution"] = "not_resolved";
        ((Dictionary<string, object>)session["final_result"])["restart_required"] = "yes";
        // not_resolved is accepted even though the task is in progress and a restart is needed,
        // and either of these would refuse resolved.
        Assert.Equal("ResultNotResolved", SupportResult.Parse(session, new Strings("en"))!.StatusKey);
    }
}
