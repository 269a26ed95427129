/*
 * Runs the vault executable for write, read and clear, and checks stored text, missing entries and
 * clearing.
 */
namespace MineMaps.Desktop.Tests;

using Xunit;

public class VaultTests
{
    static (int Exit, string Output) Vault(string action, string name, string? input = null) => TestData.Run(TestData.Vault, $"--vault {action} {name}", input);

    [Fact]
    public void WritesReadsAndClears()
    {
        // The é checks that non-ASCII text survives a write and a read.
        Assert.Equal(0, Vault("write", "xbl", "{\"userToken\":\"é\"}").Exit);
        Assert.Equal((0, "{\"userToken\":\"é\"}"), Vault("read", "xbl"));
        // Exit code 2 means the name holds no entry.
        Assert.Equal(2, Vault("read", "other").Exit);
        CredentialVault.Clear();
        // After Clear, a read still succeeds and returns {}.
        Assert.Equal((0, "{}"), Vault("read", "xbl"));
    }
}
