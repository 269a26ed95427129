namespace MineMaps.Desktop.Tests;

using Xunit;

public class ScannerTests
{
    [Fact]
    public void LinkSignsInThenReusesTheVaultTokens()
    {
        var first = TestData.Run("stubs/node.exe", "packages/scanner/src/desktop-link.js");
        Assert.Equal(0, first.Exit);
        Assert.Matches("(?m)^DESKTOP_DEVICE_CODE [0-9A-F]{8}$", first.Output);
        Assert.Contains("DESKTOP_PROFILE StandInPlayer", first.Output);
        var second = TestData.Run("stubs/node.exe", "packages/scanner/src/desktop-link.js");
        Assert.Equal((0, "DESKTOP_PROFILE StandInPlayer\n"), second);
    }
}
