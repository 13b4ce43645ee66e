/*
 * Checks the parts of WindowsConnection that run anywhere. Prepare throws
 * PlatformNotSupportedException and leaves Prepared false off Windows, CleanupOrphan refuses
 * malformed session ids, and Metadata builds the metadata from the context.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class WindowsConnectionTests
{
    [Fact]
    public async Task PrepareIsUnavailableOffWindows()
    {
        var connection = new WindowsConnection(null);
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => connection.Prepare(new Progress<string>()));
        Assert.False(connection.Prepared);
    }

    /// <summary>
    /// The refused ids are: empty, holding a path step, holding a space, ending in a newline, and
    /// 65 characters long ending in x.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("../session")]
    [InlineData("session 1")]
    [InlineData("session\n")]
    [InlineData("0123456789012345678901234567890123456789012345678901234567890123x")]
    public void CleanupOrphanRefusesAMalformedId(string sessionId)
    {
        Assert.Throws<ArgumentException>(() => WindowsConnection.CleanupOrphan(sessionId));
    }

    [Fact]
    public void MetadataCopiesTheContextAndALicenceKeyOnlyWhenGiven()
    {
        // A blank licence key and the unlisted ui_theme are left out. The version and activation
        // status are copied, and the language passed in and an architecture value are added. The
        // second call shows that keys absent from the context stay absent.
        var blank = WindowsConnection.Metadata(new Dictionary<string, object?>
        {
            ["license_key"] = "  ", ["obvilix_version"] = "5.8.1", ["activation_status"] = "activated", ["ui_theme"] = "dark"
        }, "de");
        Assert.False(blank.ContainsKey("license_key"));
        Assert.False(blank.ContainsKey("ui_theme"));
        Assert.Equal("5.8.1", blank["obvilix_version"]);
        Assert.Equal("activated", blank["activation_status"]);
        Assert.Equal("de", blank["user_language"]);
        Assert.Contains(blank["architecture"], new[] { "x64", "x86", "arm64" });

        var given = WindowsConnection.Metadata(new Dictionary<string, object?> { ["license_key"] = "ABCD-1234" }, "en");
        Assert.Equal("ABCD-1234", given["license_key"]);
        Assert.False(given.ContainsKey("obvilix_version"));
    }
}
