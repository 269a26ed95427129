/*
 * Turns a pasted invitation into a checked server target, packs matching recent chunk captures
 * from disk into one gzip-compressed JSON array, and posts it to the upload endpoint. ParseInvite
 * builds the Invite. Prepare uses its address and dimension to find the per-world folder named by
 * WorldKey. SendAsync sends the invitation itself as a bearer token. If the compressed payload is
 * too large, Prepare rebuilds it once without the "prismarine" sections.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace MineMaps.Desktop;

static class ContributionUpload
{
    /// <summary>
    /// The CONTRIBUTIONS_ENDPOINT environment variable overrides the default; it is read once, when
    /// the class is first used.
    /// </summary>
    static readonly Uri Endpoint = new(Environment.GetEnvironmentVariable("CONTRIBUTIONS_ENDPOINT") ?? "https://uploads.example/api/contributions");
    /// <summary>
    /// One client is shared by all uploads. Redirects are not followed, so a 3xx reply fails the
    /// IsSuccessStatusCode check in SendAsync.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(40) };

    /// <summary>
    /// The folder name is "desktop-" plus the first 16 hex characters of the SHA-256 of the
    /// lowercased address, so addresses that differ only in case share a folder.
    /// </summary>
    internal static string WorldKey(string address) =>
        $"desktop-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address.ToLowerInvariant())))[..16].ToLowerInvariant()}";

    internal static Invite ParseInvite(string code)
    {
        var parts = code.Trim().Split('.');
        // The length limit is checked on the untrimmed text. The second part must be 43 characters
        // long and is not otherwise examined here.
        if (code.Length > 1500 || parts.Length != 2 || parts[1].Length != 43) throw new FormatException("Paste a current MineMaps upload invitation.");
        // Converts base64url to base64 and pads it to a multiple of four, e.g. length 10 gives (13
        // / 4) * 4 = 12, so two '=' are added.
        var base64 = parts[0].Replace('-', '+').Replace('_', '/');
        using var json = JsonDocument.Parse(Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '=')));
        var root = json.RootElement;
        var address = root.GetProperty("address").GetString() ?? "";
        var dimension = root.GetProperty("dimension").GetString() ?? "";
        // For this unknown scheme, an address without a port gets Port -1 and is rejected, so a
        // port is required. Any path, user info, query or fragment is rejected. The dimension must
        // be 1–64 ASCII letters, digits, '-' or '_'.
        if (!Uri.TryCreate("minecraft://" + address, UriKind.Absolute, out var remote) || remote.Port is < 1 or > 65535 || remote.AbsolutePath != "/" || remote.UserInfo.Length != 0 || remote.Fragment.Length != 0 || remote.Query.Length != 0 || dimension.Length is 0 or > 64 || !dimension.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_')) throw new FormatException("The invitation has an invalid world target.");
        // "expires" is in Unix milliseconds; a value equal to now already counts as expired.
        if (root.GetProperty("expires").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) throw new FormatException("This invitation has expired.");
        // The address is rebuilt as host:port with IPv6 brackets removed, and Prepare passes it to
        // WorldKey. Stream is true only when "scope" is exactly "stream".
        return new Invite($"{remote.Host.Trim('[', ']')}:{remote.Port}", dimension, code.Trim(), root.TryGetProperty("scope", out var scope) && scope.GetString() == "stream");
    }

    internal static Capture Prepare(Invite invite, string root, bool includeFullBlocks = true)
    {
        var directory = Path.Combine(root, WorldKey(invite.Address), invite.Dimension);
        if (!Directory.Exists(directory)) throw new IOException("No local captures match the invited server and dimension.");
        // Takes at most 128 ".ndjson" files of up to 1,000,000 bytes written in the last 30 days,
        // newest first. Each file is parsed as a single JSON document.
        var selected = Directory.EnumerateFiles(directory, "*.ndjson").Select(path => new FileInfo(path)).Where(file => file.Length <= 1_000_000 && file.LastWriteTimeUtc >= DateTime.UtcNow.AddDays(-30)).OrderByDescending(file => file.LastWriteTimeUtc).Take(128);
        using var payload = new MemoryStream();
        var chunks = 0;
        // leaveOpen keeps payload usable after the gzip stream closes. Disposing the writer and
        // then the gzip stream flushes everything before payload.Length is read.
        using (var gzip = new GZipStream(payload, CompressionLevel.Optimal, true))
        using (var writer = new Utf8JsonWriter(gzip))
        {
            writer.WriteStartArray();
            foreach (var file in selected)
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file.FullName));
                var chunk = document.RootElement;
                if (chunk.GetProperty("dimension").GetString() != invite.Dimension) continue;
                var columns = chunk.GetProperty("columns");
                // A chunk is kept only with exactly 256 columns, at least one of them non-null.
                if (columns.GetArrayLength() != 256 || columns.EnumerateArray().All(c => c.ValueKind == JsonValueKind.Null)) continue;
                writer.WriteStartObject();
                // Only these six fields are copied verbatim; any other top-level field is dropped.
                foreach (var name in new[] { "dimension", "chunkX", "chunkZ", "minY", "maxY", "scannedAt" })
                {
                    writer.WritePropertyName(name);
                    chunk.GetProperty(name).WriteTo(writer);
                }
                writer.WriteStartArray("columns");
                foreach (var column in columns.EnumerateArray())
                {
                    // Null columns stay null so every entry keeps its position among the 256;
                    // other columns are reduced to name and y.
                    if (column.ValueKind == JsonValueKind.Null) writer.WriteNullValue();
                    else
                    {
                        writer.WriteStartObject();
                        writer.WriteString("name", column.GetProperty("name").GetString());
                        writer.WriteNumber("y", column.GetProperty("y").GetInt32());
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                if (includeFullBlocks && chunk.TryGetProperty("prismarine", out var section))
                {
                    writer.WritePropertyName("prismarine");
                    section.WriteTo(writer);
                }
                writer.WriteEndObject();
                chunks++;
            }
            writer.WriteEndArray();
        }
        if (chunks == 0) throw new IOException("No recent surface captures match the invited world.");
        // Above 786,432 compressed bytes, the payload is rebuilt once without "prismarine". That
        // call passes false, so the recursion stops after one retry.
        if (payload.Length > 786_432 && includeFullBlocks) return Prepare(invite, root, false);
        if (payload.Length > 786_432) throw new IOException("This capture exceeds the upload limit. Try a smaller capture or use ZIP export.");
        return new Capture(payload.ToArray(), chunks);
    }

    internal static async Task<string> SendAsync(Invite invite, Capture capture)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new ByteArrayContent(capture.Compressed) };
        // The whole trimmed invitation is the bearer token.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", invite.Code);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
        // Reading only the headers first lets the status be checked before the body is read.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode) throw new IOException(response.StatusCode == HttpStatusCode.Unauthorized ? "The invitation is invalid or expired." : $"MineMaps could not accept the capture (HTTP {(int)response.StatusCode}).");
        using var stream = await response.Content.ReadAsStreamAsync();
        using var document = await JsonDocument.ParseAsync(stream);
        // A null "id" is returned as an empty string.
        return document.RootElement.GetProperty("id").GetString() ?? "";
    }

    internal sealed record Invite(string Address, string Dimension, string Code, bool Stream);
    /// <summary>
    /// Chunks counts the chunk objects written into the returned payload.
    /// </summary>
    internal sealed record Capture(byte[] Compressed, int Chunks);
}
