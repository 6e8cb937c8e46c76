/*
 * Checks that UpdatePreferences.Read falls back to its defaults, and that Program.IsTokenUnexpired
 * refuses each listed token: empty, with no dot, with a short second part, with a non-base64 first
 * part, and two more of full length.
 */
using System.IO;
using Xunit;

namespace Snapsave.Launcher.Tests;

public class PreferencesAndTokenTests
{
    [Fact]
    public void BrokenOrMissingPreferencesFallBackToDefaults()
    {
        // GetTempFileName creates an empty file, which is then overwritten with text that is not
        // valid JSON.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{ broken");
        Assert.True(UpdatePreferences.Read(path).AutoCheck);
        File.Delete(path);
        var missing = UpdatePreferences.Read(path);
        Assert.True(missing.AutoCheck);
        Assert.Null(missing.SkippedVersion);
    }

    // Only refusals: no test makes a token that passes the licence check.
    [Theory]
    [InlineData("")]
    [InlineData("eyJleHAiOjk5OTk5OTk5OTk5fQ")]
    [InlineData("eyJleHAiOjk5OTk5OTk5OTk5fQ.short")]
    [InlineData("not*base64.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("eyJleHAiOiJzb29uIn0.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("eyJleHAiOjF9.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void MalformedOrExpiredTokensAreRefused(string token) => Assert.False(Program.IsTokenUnexpired(token));
}
