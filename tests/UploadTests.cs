/*
 * Tests the contribution upload path against a local contributions server script. The collection
 * fixture starts that server once, puts its data folder and endpoint into the environment, and
 * kills it when the collection ends. Helpers get invitations from the same script's invite command
 * and write capture files under a per-world folder. Tests then follow the chain ParseInvite,
 * Prepare and SendAsync: invitations are parsed, matching captures are selected and compressed,
 * and the result is sent for a receipt.
 */
namespace MineMaps.Desktop.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The contributions server replacement, started before ContributionUpload reads its endpoint.
/// </summary>
public sealed class ContributionsServer : IDisposable
{
    /// <summary>
    /// The fixture owns the started process and kills it in Dispose.
    /// </summary>
    readonly Process server;

    public ContributionsServer()
    {
        // The data folder is set before the server starts, so the child process gets it through
        // the inherited environment.
        Environment.SetEnvironmentVariable("CONTRIBUTIONS_DATA", Path.Combine(TestData.Home, "contributions"));
        (server, int port) = TestData.Serve("contributions-server.js");
        // The endpoint can only be built after Serve reports the port it bound.
        Environment.SetEnvironmentVariable("CONTRIBUTIONS_ENDPOINT", $"http://127.0.0.1:{port}/api/contributions");
    }

    public void Dispose() => server.Kill();
}

/// <summary>
/// The window's scan reads the endpoint too, so the scanner tests share the server.
/// </summary>
[CollectionDefinition("Contributions")]
public class ContributionsCollection : ICollectionFixture<ContributionsServer> { }

[Collection("Contributions")]
public class UploadTests
{
    /// <summary>
    /// All upload tests write captures under this folder, one subfolder per world key.
    /// </summary>
    static readonly string Captures = Path.Combine(TestData.Home, "upload-captures");

    /// <summary>
    /// The invite command reads the same CONTRIBUTIONS_DATA folder as the running server, so the
    /// server accepts the invitations it issues; extra arguments such as "--minutes -1" pass
    /// through.
    /// </summary>
    static string Invite(string address, string extra = "") => TestData.Run("/usr/bin/env", $"node stubs/contributions-server.js invite {address} minecraft_overworld {extra}", null, ("CONTRIBUTIONS_DATA", Path.Combine(TestData.Home, "contributions"))).Output.Trim();

    /// <summary>
    /// The JSON is base64url encoded without padding, and a fixed 43-character segment follows as
    /// the signature; ParseInvite accepts such a token, but the server rejects it at send.
    /// </summary>
    static string Unsigned(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + new string('A', 43);

    /// <summary>
    /// Writes one capture file into the folder that the address's invitations read.
    /// </summary>
    static void Capture(string address, string name, string dimension = "minecraft_overworld", int columns = 256, bool empty = false, string prismarine = "{}")
    {
        // The folder is always minecraft_overworld, whatever dimension is passed, so Prepare must
        // filter on each file's dimension field.
        string folder = Directory.CreateDirectory(Path.Combine(Captures, ContributionUpload.WorldKey(address), "minecraft_overworld")).FullName;
        // An empty capture repeats null for every column.
        var column = empty ? "null" : "{\"name\":\"grass_block\",\"y\":64}";
        File.WriteAllText(Path.Combine(folder, name + ".ndjson"), $"{{\"dimension\":\"{dimension}\",\"chunkX\":0,\"chunkZ\":0,\"minY\":-64,\"maxY\":319,\"scannedAt\":\"2026-12-01T00:00:00Z\",\"columns\":[{string.Join(",", Enumerable.Repeat(column, columns))}],\"prismarine\":\"{prismarine}\"}}");
    }

    [Fact]
    public async Task SubmitsACaptureAndGetsAReceipt()
    {
        Capture("127.0.0.1:25565", "0_0");
        var invite = ContributionUpload.ParseInvite(Invite("127.0.0.1:25565"));
        var prepared = ContributionUpload.Prepare(invite, Captures);
        string receipt = await ContributionUpload.SendAsync(invite, prepared);
        Assert.Equal(1, prepared.Chunks);
        // The receipt names the submission file the server stored under its data folder.
        Assert.True(File.Exists(Path.Combine(TestData.Home, "contributions", "submissions", receipt + ".json")));
    }

    [Fact]
    public async Task RejectsInvitationsThatDoNotHold()
    {
        Assert.Equal("Paste a current MineMaps upload invitation.", Assert.Throws<FormatException>(() => ContributionUpload.ParseInvite("not an invitation")).Message);
        // An address that carries a path, such as "host:1/path", is refused as a world target.
        Assert.Equal("The invitation has an invalid world target.", Assert.Throws<FormatException>(() => ContributionUpload.ParseInvite(Unsigned("{\"address\":\"host:1/path\",\"dimension\":\"minecraft_overworld\",\"expires\":9999999999999}"))).Message);
        Assert.Equal("This invitation has expired.", Assert.Throws<FormatException>(() => ContributionUpload.ParseInvite(Invite("127.0.0.1:25565", "--minutes -1"))).Message);
        // No captures were written for other.example, so Prepare finds nothing to send.
        Assert.Equal("No local captures match the invited server and dimension.", Assert.Throws<IOException>(() => ContributionUpload.Prepare(ContributionUpload.ParseInvite(Invite("other.example:25565")), Captures)).Message);
        Capture("forged.example:25565", "0_0");
        var forged = ContributionUpload.ParseInvite(Unsigned("{\"address\":\"forged.example:25565\",\"dimension\":\"minecraft_overworld\",\"expires\":9999999999999}"));
        // This token passes ParseInvite and Prepare, and only the server's check rejects it.
        var error = await Assert.ThrowsAsync<IOException>(() => ContributionUpload.SendAsync(forged, ContributionUpload.Prepare(forged, Captures)));
        Assert.Equal("The invitation is invalid or expired.", error.Message);
    }

    [Fact]
    public void PreparesOnlyMatchingSurfaceChunks()
    {
        Capture("select.example:25565", "match");
        Capture("select.example:25565", "nether", dimension: "minecraft_the_nether");
        Capture("select.example:25565", "short", columns: 255);
        Capture("select.example:25565", "air", empty: true);
        // Only "match" is kept: the wrong dimension, 255 columns and all-null columns each exclude
        // a capture.
        Assert.Equal(1, ContributionUpload.Prepare(ContributionUpload.ParseInvite(Invite("select.example:25565")), Captures).Chunks);
    }

    [Fact]
    public void DropsFullBlocksWhenOverTheLimit()
    {
        // Seed 7 makes the noise the same on every run.
        Random random = new(7);
        foreach (string name in new[] { "a", "b" })
        {
            // 520,000 random bytes become 693,336 base64 characters per capture, which gzip cannot
            // shrink much.
            byte[] noise = new byte[520_000];
            random.NextBytes(noise);
            Capture("large.example:25565", name, prismarine: Convert.ToBase64String(noise));
        }
        var prepared = ContributionUpload.Prepare(ContributionUpload.ParseInvite(Invite("large.example:25565")), Captures);
        using GZipStream gzip = new(new MemoryStream(prepared.Compressed), CompressionMode.Decompress);
        using JsonDocument sent = JsonDocument.Parse(gzip);
        Assert.Equal(2, prepared.Chunks);
        // Both chunks survive while every prismarine field is dropped, so the size limit is met by
        // removing that field and not whole chunks.
        Assert.All(sent.RootElement.EnumerateArray(), chunk => Assert.False(chunk.TryGetProperty("prismarine", out _)));
    }
}
