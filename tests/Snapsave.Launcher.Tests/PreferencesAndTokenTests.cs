using System.IO;
using Xunit;

namespace Snapsave.Launcher.Tests;

public class PreferencesAndTokenTests
{
    [Fact]
    public void PreferencesRoundTripAndFallBackToDefaults()
    {
        var path = Path.GetTempFileName();
        new UpdatePreferences { AutoCheck = false, SkippedVersion = "2.0.0" }.Save(path);
        var read = UpdatePreferences.Read(path);
        Assert.False(read.AutoCheck);
        Assert.Equal("2.0.0", read.SkippedVersion);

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
