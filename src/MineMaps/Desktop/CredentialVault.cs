/*
 * Keeps small named secrets encrypted with Windows DPAPI for the current user, one file per name
 * in the credentials folder. Run is driven from the command line and moves plaintext only through
 * standard input and output. It returns 0 on success, 1 on I/O or crypto failure, and 2 for an
 * unknown name or action or oversized input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace MineMaps.Desktop;

static class CredentialVault
{
    static readonly string DirectoryPath = Path.Combine(Program.AppData, "credentials");
    /// <summary>
    /// Only these names are accepted, so the name can never form any other file path.
    /// </summary>
    static readonly HashSet<string> Names = new() { "msal", "live", "sisu", "xbl", "bed", "mca", "mcs", "pfb" };
    internal static int Run(string action, string name)
    {
        if (!Names.Contains(name)) return 2;
        var path = Path.Combine(DirectoryPath, name + ".bin");
        try
        {
            if (action == "read")
            {
                // A name never written reads as "{}".
                if (!File.Exists(path)) { Console.Write("{}"); return 0; }
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                // Decrypted bytes are written raw to standard output, then zeroed.
                try { Console.OpenStandardOutput().Write(bytes); return 0; }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            if (action != "write") return 2;
            using var input = Console.OpenStandardInput();
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            try
            {
                int read;
                while ((read = input.Read(chunk)) > 0)
                {
                    // Input over 1,048,576 bytes in total returns 2 before anything is stored.
                    if (buffer.Length + read > 1_048_576) return 2;
                    buffer.Write(chunk, 0, read);
                }
                var bytes = buffer.ToArray();
                try
                {
                    Directory.CreateDirectory(DirectoryPath);
                    var protectedBytes = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                    // Writing a temp file and then moving it over the target means a failed write
                    // leaves the previous ".bin" in place.
                    var temporary = path + ".tmp";
                    File.WriteAllBytes(temporary, protectedBytes);
                    File.Move(temporary, path, true);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(chunk);
                // GetBuffer exposes the stream's internal array, including unused capacity;
                // ToArray's copy is zeroed separately.
                CryptographicOperations.ZeroMemory(buffer.GetBuffer());
            }
            return 0;
        }
        catch (Exception exception) when (exception is IOException or CryptographicException or UnauthorizedAccessException) { return 1; }
    }

    internal static void Clear()
    {
        // A folder that was never created holds nothing to clear. Leftover temp files are deleted too.
        if (!Directory.Exists(DirectoryPath)) return;
        foreach (var name in Names)
            foreach (var suffix in new[] { ".bin", ".bin.tmp" }) File.Delete(Path.Combine(DirectoryPath, name + suffix));
    }
}
