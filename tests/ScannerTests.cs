/*
 * Drives the scanner scripts and the desktop window end to end through TestData's process helpers.
 * The link test runs a stub node twice, and the scan test points real scans at a local server
 * script. The window test puts a shell script on PATH as node.exe and drives the window on its own
 * STA thread. Joining the Contributions collection runs these tests one at a time with the upload
 * tests and gives them the shared server and its environment variables.
 */
namespace MineMaps.Desktop.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[Collection("Contributions")]
public class ScannerTests
{
    [Fact]
    public void LinkSignsInThenReusesTheVaultTokens()
    {
        var first = TestData.Run("stubs/node.exe", "packages/scanner/src/desktop-link.js");
        Assert.Equal(0, first.Exit);
        // The first run has no stored tokens, so it must print a device code of exactly eight
        // uppercase hex digits on a line of its own.
        Assert.Matches("(?m)^DESKTOP_DEVICE_CODE [0-9A-F]{8}$", first.Output);
        Assert.Contains("DESKTOP_PROFILE StandInPlayer", first.Output);
        var second = TestData.Run("stubs/node.exe", "packages/scanner/src/desktop-link.js");
        // Comparing the whole (Exit, Output) tuple proves the second run printed no device code,
        // only the profile line, so it reused the stored tokens.
        Assert.Equal((0, "DESKTOP_PROFILE StandInPlayer\n"), second);
    }

    [Fact]
    public void ScanSavesChunksUntilTheLimitOrStop()
    {
        var (server, port) = TestData.Serve("minecraft-server.js");
        string output = Path.Combine(TestData.Home, "captures");
        try
        {
            (string, string)[] environment = [("MC_HOST", "127.0.0.1"), ("MC_PORT", port.ToString()), ("MC_USERNAME", "minemaps-desktop"), ("MC_AUTH", "offline"), ("MC_WORLD_ID", "world"), ("MC_SCAN_MAX_CHUNKS", "3"), ("MC_SCAN_DURATION_SECONDS", "60"), ("SCANNER_OUTPUT", output)];
            // Going through /usr/bin/env finds node on PATH; index 5 of this array is the chunk
            // limit, which the second run overwrites.
            var limited = TestData.Run("/usr/bin/env", "node packages/scanner/src/desktop-scan.js", null, environment);
            Assert.Equal(0, limited.Exit);
            // With a limit of 3 and 60 seconds allowed, exactly three saved-chunk lines must
            // appear before the scan exits.
            Assert.Equal(3, limited.Output.Split('\n').Count(line => line.StartsWith("Saved minecraft_overworld chunk ")));
            string[] files = Directory.GetFiles(Path.Combine(output, "world", "minecraft_overworld"), "*.ndjson");
            Assert.Equal(3, files.Length);
            foreach (string file in files)
            {
                using JsonDocument capture = JsonDocument.Parse(File.ReadAllText(file));
                var root = capture.RootElement;
                // Each file is named chunkX_chunkZ from its own contents, for example chunk 2, -1
                // is saved as 2_-1.ndjson.
                Assert.Equal(Path.GetFileNameWithoutExtension(file), $"{root.GetProperty("chunkX").GetInt32()}_{root.GetProperty("chunkZ").GetInt32()}");
                // A chunk holds 16 by 16 columns, which gives 256 entries.
                Assert.Equal(256, root.GetProperty("columns").GetArrayLength());
                Assert.True(root.GetProperty("columns")[0].GetProperty("y").GetInt32() >= root.GetProperty("minY").GetInt32());
                Assert.StartsWith("{", root.GetProperty("prismarine").GetString());
            }
            // Raising the limit to 512 keeps it from ending this run, so only the "stop" line
            // written to stdin can finish the scan.
            environment[5] = ("MC_SCAN_MAX_CHUNKS", "512");
            var stopped = TestData.Run("/usr/bin/env", "node packages/scanner/src/desktop-scan.js", "stop\n", environment);
            Assert.Equal((0, "Finishing bounded scan…"), (stopped.Exit, stopped.Output.Split('\n')[0]));
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void WindowCountsSavedLinesThatArriveAsTheScanExits()
    {
        // A node.exe on PATH whose saved-chunk line is still on its way when the process exits.
        string bin = Directory.CreateDirectory(Path.Combine(TestData.Home, "bin")).FullName, node = Path.Combine(bin, "node.exe");
        // The script exits after one second, but its backgrounded subshell echoes the saved line a
        // second later, after the process has exited.
        File.WriteAllText(node, "#!/bin/sh\nsleep 1; (sleep 1; echo 'Saved minecraft_overworld chunk 0 0') &\n");
        Process.Start("chmod", $"+x \"{node}\"")!.WaitForExit();
        // Putting the stub's folder first on PATH makes the window's node.exe lookup find the
        // script.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Program.AppData).FullName, "profile-name.txt"), "StandInPlayer");
        string history = Path.Combine(Program.AppData, "history.jsonl");
        DesktopWindow? window = null;
        // The lambda captures the window variable, so it reads the private field only after the UI
        // thread has assigned it.
        T Field<T>(string name) => (T)typeof(DesktopWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);
        // The handler runs only once the window is shown, then fills in the host and clicks start
        // as a user would.
        Thread ui = new(() => { window = new(); window.Shown += (_, _) => { Field<TextBox>("host").Text = "127.0.0.1"; Field<Button>("start").PerformClick(); }; Application.Run(window); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // The loop polls every 200 ms for at most 100 rounds (20 seconds) until the history file
        // appears.
        for (int wait = 0; wait < 100 && !File.Exists(history); wait++) Thread.Sleep(200);
        // Close must run on the UI thread, and closing ends Application.Run, so Join can return.
        window!.Invoke(new Action(window.Close));
        ui.Join();
        // The late line must still be counted, which gives one chunk and a Saved outcome.
        Assert.Contains("\"chunks\":1,\"outcome\":\"Saved\"", File.ReadAllText(history));
    }
}
