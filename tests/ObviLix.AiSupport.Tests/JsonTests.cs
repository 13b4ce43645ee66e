/*
 * Checks the Json helpers. Text writes any value as invariant-culture text and gives the fallback
 * for a null value, a missing key or a null dictionary. Decode refuses empty text with an
 * ArgumentException. Object gives a nested dictionary only when the value is a JSON object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class JsonTests
{
    [Fact]
    public void TextConvertsWithTheInvariantCultureAndFallsBack()
    {
        // de-DE writes decimals with a comma, so "1.5" proves that Text ignores the current
        // culture; the finally block puts the thread's own culture back for later tests.
        var culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var value = Json.Decode("{\"minutes\":1.5,\"ready\":true,\"none\":null}");
            Assert.Equal("1.5", Json.Text(value, "minutes"));
            Assert.Equal("True", Json.Text(value, "ready"));
            Assert.Equal("fallback", Json.Text(value, "none", "fallback"));
            Assert.Equal("fallback", Json.Text(value, "missing", "fallback"));
            Assert.Equal("fallback", Json.Text(null!, "minutes", "fallback"));
        }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }

    [Fact]
    public void DecodeThrowsForEmptyTextInsteadOfGivingNull()
    {
        // An empty context pipe or answer body holds no object: LaunchContext.Read then falls back to an empty context.
        Assert.Throws<ArgumentException>(() => Json.Decode(""));
    }

    [Fact]
    public void ObjectGivesNullForAValueThatIsNoObject()
    {
        var value = Json.Decode("{\"relay\":{\"port\":22},\"list\":[1],\"text\":\"x\"}");
        Assert.Equal(22, Json.Object(value, "relay")["port"]);
        Assert.Null(Json.Object(value, "list"));
        Assert.Null(Json.Object(value, "text"));
        Assert.Null(Json.Object(value, "missing"));
    }
}
