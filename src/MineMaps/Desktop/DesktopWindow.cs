/*
 * Runs the scanner and the Microsoft sign-in as a Node.js child process and reacts to what it
 * prints. Launch starts the child, and Receive parses its output lines on the UI thread.
 * RequestStop asks the child to finish, and OnExit records the result and resets state. Only one
 * child runs at a time, tracked in the shared process field, and UpdateControls recomputes every
 * button from that field, the pause flag, the profile name and any pending schedule. Export zips
 * the local capture files, and upload prepares them against an invitation, confirms with the user
 * and sends them.
 */
namespace MineMaps.Desktop;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class DesktopWindow : Form
{
    private void ScheduleScan()
    {
        // The button toggles. With a schedule armed, a click cancels it; otherwise the click arms
        // one only for a future time and a parsable host.
        if (pendingStart is not null) { pendingStart = null; scheduleTimer.Stop(); status.Text = "Schedule canceled"; }
        else if (scheduleTime.Value <= DateTime.Now) status.Text = "Choose a future start time.";
        else if (Uri.CheckHostName(host.Text.Trim()) == UriHostNameType.Unknown) status.Text = "Enter a Minecraft hostname or IP.";
        else { pendingStart = scheduleTime.Value; scheduleTimer.Start(); status.Text = $"Scheduled for {pendingStart.Value:g}"; }
        UpdateControls();
    }

    /// <summary>
    /// Starts a scan of the entered server, or resumes the paused one and counts on from its
    /// chunks. The host must parse as a hostname or IP. The target takes the form that
    /// ContributionUpload.ParseInvite gives an invitation's address, so its world key names the
    /// capture folder that Submit reads.
    /// </summary>
    private void StartScan()
    {
        string name = host.Text.Trim();
        UriHostNameType type = Uri.CheckHostName(name);
        if (type == UriHostNameType.Unknown) { status.Text = "Enter a Minecraft hostname or IP."; return; }
        // A fresh start clears the chunk set, while a resume keeps it so the count continues.
        if (!paused) saved.Clear();
        paused = false;
        Uri remote = new($"minecraft://{(type == UriHostNameType.IPv6 ? $"[{name}]" : name)}:{port.Value}");
        scanTarget = $"{remote.Host.Trim('[', ']')}:{remote.Port}";
        worldKey = ContributionUpload.WorldKey(scanTarget);
        Launch("desktop-scan.js", true);
    }

    private void Launch(string script, bool capture)
    {
        // The search walks up from the app folder until it finds packages/scanner/src/<script>, so
        // the executable may sit at any depth inside the package.
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "packages", "scanner", "src", script))) directory = directory.Parent;
        if (directory is null) { status.Text = "Scanner files are missing. Extract the complete Desktop package."; return; }
        string scanner = Path.Combine(directory.FullName, "packages", "scanner");
        string bundled = Path.Combine(directory.FullName, "node.exe");
        // A node.exe at the package root is preferred; otherwise the process start resolves
        // node.exe by name. All three streams are redirected so lines can be read and "stop" can
        // be written.
        ProcessStartInfo startInfo = new(File.Exists(bundled) ? bundled : "node.exe") { WorkingDirectory = scanner, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        startInfo.ArgumentList.Add(Path.Combine(scanner, "src", script));
        // Inherited MC_* and DEBUG variables are removed first, so only the values set below reach
        // the script.
        foreach (string key in startInfo.Environment.Keys.Where((key) => key.StartsWith("MC_", StringComparison.OrdinalIgnoreCase) || key.Equals("DEBUG", StringComparison.OrdinalIgnoreCase)).ToArray()) startInfo.Environment.Remove(key);
        startInfo.Environment["MC_DESKTOP_VAULT"] = Environment.ProcessPath;
        if (capture) {
            startInfo.Environment["MC_HOST"] = host.Text.Trim();
            startInfo.Environment["MC_PORT"] = port.Value.ToString(CultureInfo.InvariantCulture);
            startInfo.Environment["MC_USERNAME"] = "minemaps-desktop";
            startInfo.Environment["MC_AUTH"] = "microsoft";
            startInfo.Environment["MC_WORLD_ID"] = worldKey;
            startInfo.Environment["MC_SCAN_MAX_CHUNKS"] = maxChunks.Value.ToString(CultureInfo.InvariantCulture);
            // Minutes become seconds here, so the default of 5 becomes 300.
            startInfo.Environment["MC_SCAN_DURATION_SECONDS"] = (minutes.Value * 60).ToString(CultureInfo.InvariantCulture);
            startInfo.Environment["SCANNER_OUTPUT"] = captures;
            startInfo.Environment["NODE_OPTIONS"] = "--max-old-space-size=512";
            if (liveInvite.Text.Trim() is { Length: > 0 } invite) startInfo.Environment["MC_DESKTOP_STREAM_INVITE"] = invite;
        }
        Process next = new() { StartInfo = startInfo, EnableRaisingEvents = true };
        // The reader threads hand each line to the UI thread, and lines are dropped if the window
        // has no handle yet.
        next.OutputDataReceived += (_, e) => { if (e.Data is { } line && IsHandleCreated) BeginInvoke(() => Receive(line)); };
        next.ErrorDataReceived += (_, e) => { if (e.Data is { } line && IsHandleCreated) BeginInvoke(() => Receive(line)); };
        // Exited can fire before the last data events; waiting here until the redirected output is
        // drained queues those lines ahead of OnExit.
        next.Exited += (_, _) => { next.WaitForExit(); if (!IsDisposed && IsHandleCreated) BeginInvoke(() => OnExit(next)); };
        try {
            next.Start();
            process = next;
            scanning = capture;
            if (capture) {
                // Lowering the priority is best effort, and a failure, for example after a very
                // fast exit, is ignored.
                try { next.PriorityClass = ProcessPriorityClass.BelowNormal; }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
            status.Text = capture ? "Scanning " + scanTarget : "Waiting for Microsoft sign-in…";
            next.BeginOutputReadLine();
            next.BeginErrorReadLine();
            UpdateControls();
        } catch {
            next.Dispose();
            status.Text = "Could not start Node.js. Check the Desktop package.";
        }
    }
    private void Receive(string line)
    {
        // The code follows the 20-character prefix. Showing it reveals the sign-in button until
        // the profile arrives or the process exits.
        if (line.StartsWith("DESKTOP_DEVICE_CODE ", StringComparison.Ordinal)) { deviceCode.Text = "Code: " + line[20..]; deviceCode.Visible = deviceLogin.Visible = true; }
        else if (line.StartsWith("DESKTOP_PROFILE ", StringComparison.Ordinal)) { profileName = line[16..]; Directory.CreateDirectory(Program.AppData); File.WriteAllText(profileFile, profileName); deviceCode.Text = ""; deviceCode.Visible = deviceLogin.Visible = false; UpdateControls(); }
        else if (line.StartsWith("Saved minecraft_", StringComparison.Ordinal) && line.Contains(" chunk ")) { saved.Add(line); status.Text = $"{scanTarget} · {saved.Count} observed chunks"; }
        else if (line.StartsWith("Connected.") || line.StartsWith("Reconnecting") || line.StartsWith("Finishing bounded scan") || line.Contains("failed", StringComparison.OrdinalIgnoreCase))
            Append(line.Length > 240 ? line[..240] : line);
    }
    private void RequestStop()
    {
        Process? current = process;
        if (current is null) return;
        status.Text = "Stopping…";
        pause.Enabled = stop.Enabled = false;
        try
        {
            // A scan gets "stop" on standard input so it can finish writing; a sign-in is killed
            // with its process tree.
            if (scanning) { current.StandardInput.WriteLine("stop"); current.StandardInput.Flush(); }
            else current.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException) { }
        // If the same process is still current after 6 seconds, it and its children are killed.
        // The identity check keeps a later process from being hit.
        _ = Task.Delay(6_000).ContinueWith((_) => { if (!IsHandleCreated || IsDisposed) return; BeginInvoke(new Action(() => { if (process != current) return; try { if (!current.HasExited) current.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } })); });
    }
    private void OnExit(Process completed)
    {
        // Exits of any process that is no longer current are ignored.
        if (process != completed) return;
        // The Exited handler waited for the drained output, so this returns at once and late chunk
        // lines are already counted before the totals are written.
        completed.WaitForExit();
        int exit = completed.ExitCode;
        if (scanning)
        {
            // Outcome is Paused when the user paused; otherwise exit code 0 gives Saved and any
            // other code gives Ended.
            string outcome = paused ? "Paused" : exit == 0 ? "Saved" : "Ended";
            Append($"{scanTarget} · {saved.Count} observed chunks · {outcome}");
            // The history entry is a single JSON line with the same fields the constructor reads
            // back, plus a UTC finish time.
            try { File.AppendAllText(historyFile, JsonSerializer.Serialize(new { target = scanTarget, chunks = saved.Count, outcome, finishedAt = DateTimeOffset.UtcNow }) + Environment.NewLine); }
            catch (IOException) { Append("Could not save history."); }
            status.Text = outcome;
        }
        else status.Text = exit == 0 ? "Account connected" : "Sign-in ended";
        deviceCode.Visible = deviceLogin.Visible = false;
        completed.Dispose();
        process = null;
        scanning = false;
        UpdateControls();
        // This completes a close that was deferred in FormClosing.
        if (closing) Close();
    }
    private void Disconnect()
    {
        if (MessageBox.Show("Erase this app’s saved Microsoft credentials?", "Disconnect account", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // This also clears paused, so a paused scan cannot be resumed under a removed account.
        try { CredentialVault.Clear(); if (File.Exists(profileFile)) File.Delete(profileFile); profileName = null; paused = false; UpdateControls(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { status.Text = "Could not erase the saved credentials."; }
    }
    private async Task ExportAsync()
    {
        using SaveFileDialog save = new() { FileName = $"minemaps-capture-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip", Filter = "MineMaps captures|*.zip", Title = "Export local captures" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        string destination = save.FileName;
        Enabled = false;
        try
        {
            await Task.Run(() =>
            {
                // The archive is built in a uniquely named temporary file beside the destination
                // and moved over it only when complete. The finally block removes the temporary
                // file if any step throws.
                string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // Every .ndjson file below the capture folder is added under its relative path
                    // with forward slashes, for example world\a.ndjson becomes world/a.ndjson.
                    using (ZipArchive archive = ZipFile.Open(temporary, ZipArchiveMode.Create)) foreach (string file in Directory.EnumerateFiles(captures, "*.ndjson", SearchOption.AllDirectories))
                        archive.CreateEntryFromFile(file, Path.GetRelativePath(captures, file).Replace('\\', '/'));
                    File.Move(temporary, destination, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            });
            status.Text = "Captures exported";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { status.Text = "Export failed. Check destination permissions."; }
        finally { Enabled = true; UpdateControls(); }
    }
    private void UpdateControls()
    {
        // Idle means no child process; nearly every rule below starts from it.
        bool idle = process is null;
        account.Text = profileName is null ? "Minecraft account not connected" : "Minecraft account: " + profileName;
        // Connect is offered only without a profile, and disconnect and start only with one. None
        // of them is available while a schedule is armed.
        connect.Enabled = idle && pendingStart is null && profileName is null;
        disconnect.Enabled = idle && pendingStart is null && profileName is not null;
        start.Enabled = idle && pendingStart is null && profileName is not null;
        start.Text = paused ? "Resume scan" : "Start scan";
        pause.Enabled = !idle && scanning;
        // Stop stays enabled while paused so the user can drop the resume.
        stop.Enabled = !idle || paused;
        // Server inputs lock while paused or scheduled, so a resume or scheduled start reuses the
        // same target settings.
        host.Enabled = port.Enabled = minutes.Enabled = maxChunks.Enabled = idle && !paused && pendingStart is null;
        export.Enabled = idle && pendingStart is null && Directory.Exists(captures);
        upload.Enabled = export.Enabled;
        // The schedule button stays enabled while armed because it then acts as cancel, but the
        // time picker locks.
        schedule.Enabled = idle && !paused && profileName is not null;
        scheduleTime.Enabled = schedule.Enabled && pendingStart is null;
        schedule.Text = pendingStart is null ? "Schedule once" : "Cancel schedule";
    }
    private async Task UploadAsync()
    {
        using Form dialog = new() { Text = "Submit a MineMaps capture", Width = 500, Height = 155, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog };
        TextBox code = new() { Width = 450, AccessibleName = "Private upload invitation", PlaceholderText = "Paste the invitation from a MineMaps admin" };
        Button run = new() { Text = "Review capture", AutoSize = true, DialogResult = DialogResult.OK };
        dialog.Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), Controls = { code, run } });
        dialog.AcceptButton = run;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Enabled = false;
        try
        {
            ContributionUpload.Invite invite = ContributionUpload.ParseInvite(code.Text);
            // Preparation reads the capture folder off the UI thread, and the window is re-enabled
            // for the confirmation prompt.
            ContributionUpload.Capture prepared = await Task.Run(() => ContributionUpload.Prepare(invite, captures, true));
            Enabled = true;
            if (MessageBox.Show(this, $"Send {prepared.Chunks} captured chunks from {invite.Address} to MineMaps for private review? The capture includes block coordinates. An admin must approve it before it updates the map.", "Share observed blocks", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            Enabled = false;
            status.Text = "Submitting capture…";
            string receipt = await ContributionUpload.SendAsync(invite, prepared);
            status.Text = "Submitted for review";
            Append($"Submitted {prepared.Chunks} chunks from {invite.Address} · receipt {receipt}");
        }
        catch (Exception ex) when (ex is FormatException or IOException) { status.Text = ex.Message; }
        catch { status.Text = "Could not submit the capture. Check your invitation and connection."; }
        finally { Enabled = true; UpdateControls(); }
    }
}
