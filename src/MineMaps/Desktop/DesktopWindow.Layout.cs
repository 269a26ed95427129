/*
 * Builds the desktop window as a single-column table of rows: account, server, live-sharing, scan
 * and schedule controls sit above an activity log. The constructor wires every button to the scan,
 * sign-in, stop, export and upload methods. It also routes closing through a graceful stop while a
 * child process runs. The fields are shared state: the one child process, whether it is a scan or
 * a sign-in, pause, close and schedule flags, and the set of chunk lines seen. Opening the window
 * restores the saved profile name and the newest history entries into the log.
 */
namespace MineMaps.Desktop;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

internal sealed partial class DesktopWindow : Form
{
    private readonly TextBox host = new() { PlaceholderText = "play.example.net", Width = 230 };
    private readonly NumericUpDown port = new() { Minimum = 1, Maximum = 65535, Value = 25565, Width = 85 };
    private readonly NumericUpDown minutes = new() { Minimum = 1, Maximum = 120, Value = 5, Width = 65 };
    private readonly NumericUpDown maxChunks = new() { Minimum = 1, Maximum = 512, Value = 128, Width = 75 };
    /// <summary>
    /// The invite is masked and capped at 1,500 characters. A non-empty trimmed value is handed to
    /// the scan process as an environment setting.
    /// </summary>
    private readonly TextBox liveInvite = new() { PlaceholderText = "Optional one-hour live world invite", Width = 260, UseSystemPasswordChar = true, MaxLength = 1_500 };
    private readonly Label account = new() { AutoSize = true, Text = "Minecraft account not connected" };
    private readonly Label status = new() { AutoSize = true, Text = "Ready" };
    private readonly Button connect = new() { AutoSize = true, Text = "Connect Microsoft account" };
    private readonly Button disconnect = new() { AutoSize = true, Text = "Disconnect and erase credentials" };
    private readonly Button start = new() { AutoSize = true, Text = "Start scan" };
    private readonly Button pause = new() { AutoSize = true, Text = "Pause" };
    private readonly Button stop = new() { AutoSize = true, Text = "Stop" };
    private readonly Button export = new() { AutoSize = true, Text = "Export captures…" };
    private readonly Button upload = new() { AutoSize = true, Text = "Submit capture…" };
    private readonly DateTimePicker scheduleTime = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "MMM dd HH:mm", Width = 150 };
    private readonly Button schedule = new() { AutoSize = true, Text = "Schedule once" };
    /// <summary>
    /// While a schedule is armed, this timer ticks once a second and each tick compares the clock
    /// with pendingStart.
    /// </summary>
    private readonly System.Windows.Forms.Timer scheduleTimer = new() { Interval = 1000 };
    private readonly Button deviceLogin = new() { AutoSize = true, Text = "Open Microsoft sign-in", Visible = false };
    private readonly Label deviceCode = new() { AutoSize = true, Visible = false };
    private readonly TextBox log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    /// <summary>
    /// The scan process writes its output to this folder, and export and upload read from it.
    /// </summary>
    private readonly string captures = Path.Combine(Program.AppData, "captures");
    private readonly string profileFile = Path.Combine(Program.AppData, "profile-name.txt");
    /// <summary>
    /// Holds one JSON object per line, appended when a scan ends; the newest 15 lines are shown
    /// when the window opens.
    /// </summary>
    private readonly string historyFile = Path.Combine(Program.AppData, "history.jsonl");
    /// <summary>
    /// Holds the distinct chunk lines reported by the scanner, so a repeated line counts once. It
    /// survives a pause, which lets a resumed scan count on from the earlier total.
    /// </summary>
    private readonly HashSet<string> saved = new(StringComparer.Ordinal);
    /// <summary>
    /// This is the single running Node.js child, whether a scan or a sign-in, and it is null when
    /// idle; most button states derive from it.
    /// </summary>
    private Process? process;
    private bool scanning;
    /// <summary>
    /// Paused is set when a scan is stopped with the intent to resume. It makes the exit record
    /// "Paused" and stops StartScan from clearing the chunk set.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Closing is set when a close is deferred until the child exits; OnExit then closes the
    /// window.
    /// </summary>
    private bool closing;
    private string? profileName;
    private string scanTarget = "";
    private string worldKey = "";
    /// <summary>
    /// Holds the local time of an armed one-time start, and is null when nothing is scheduled.
    /// </summary>
    private DateTime? pendingStart;

    internal DesktopWindow()
    {
        Text = "MineMaps Desktop"; Size = new(840, 545); MinimumSize = new(730, 440);
        Font = new("Segoe UI", 10);
        BackColor = Color.FromArgb(244, 248, 240);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(16), ColumnCount = 1, RowCount = 9 };
        // Eight rows size to their content and the ninth takes the remaining height, so only the
        // log grows with the window.
        for (int i = 0; i < 8; i++) layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.Controls.Add(new Label { Text = "MineMaps Desktop", AutoSize = true, Font = new(Font, FontStyle.Bold) });
        layout.Controls.Add(new Label { Text = "Scan nearby blocks and export a capture to share. Scanning runs only while this window is open.", AutoSize = true });
        layout.Controls.Add(Row(account, connect, disconnect, deviceCode, deviceLogin));
        layout.Controls.Add(Row(LabelFor("Server", host), host, LabelFor("Port", port), port, LabelFor("Minutes", minutes), minutes, LabelFor("Chunk limit", maxChunks), maxChunks));
        layout.Controls.Add(Row(LabelFor("Live sharing", liveInvite), liveInvite));
        layout.Controls.Add(Row(start, pause, stop, export, upload, status));
        layout.Controls.Add(Row(LabelFor("Start at", scheduleTime), scheduleTime, schedule));
        layout.Controls.Add(new Label { Text = "Activity and scan history", AutoSize = true });
        layout.Controls.Add(log);
        Controls.Add(layout);

        connect.Click += (_, _) => Launch("desktop-link.js", false);
        disconnect.Click += (_, _) => Disconnect();
        deviceLogin.Click += (_, _) => Process.Start(new ProcessStartInfo("https://www.microsoft.com/link") { UseShellExecute = true });
        start.Click += (_, _) => StartScan();
        // Pause keeps paused set before asking the process to stop, so the exit is recorded as
        // Paused and the start button turns into Resume.
        pause.Click += (_, _) => { paused = true; RequestStop(); };
        // With no process, Stop only clears paused, which discards the pending resume; with a
        // process it requests a full, non-paused stop.
        stop.Click += (_, _) => { paused = false; if (process is null) UpdateControls(); else RequestStop(); };
        export.Click += async (_, _) => await ExportAsync();
        upload.Click += async (_, _) => await UploadAsync();
        scheduleTime.Value = DateTime.Now.AddMinutes(5);
        schedule.Click += (_, _) => ScheduleScan();
        // The timer stops and pendingStart clears before StartScan runs, so the start fires once
        // and the controls unlock again.
        scheduleTimer.Tick += (_, _) => { if (pendingStart is not null && DateTime.Now >= pendingStart.Value) { pendingStart = null; scheduleTimer.Stop(); UpdateControls(); StartScan(); } };
        FormClosed += (_, _) => { scheduleTimer.Dispose(); };
        // While a child runs, closing is cancelled and a stop is requested instead; OnExit calls
        // Close again once the process has exited.
        FormClosing += (_, e) => { if (process is not null) { e.Cancel = true; closing = true; paused = false; RequestStop(); } };
        try
        {
            // The saved profile name is accepted only if it is 1 to 16 characters after trimming.
            if (File.Exists(profileFile) && File.ReadAllText(profileFile).Trim() is { Length: > 0 and <= 16 } name) profileName = name;
            // Each history line must carry target, chunks and outcome as written by OnExit. The
            // first unreadable line ends the restore with a single log message.
            if (File.Exists(historyFile)) foreach (string line in File.ReadLines(historyFile).TakeLast(15))
                using (JsonDocument entry = JsonDocument.Parse(line)) Append($"{entry.RootElement.GetProperty("target").GetString()} · {entry.RootElement.GetProperty("chunks").GetInt32()} chunks · {entry.RootElement.GetProperty("outcome").GetString()}");
        }
        catch (Exception) { Append("Some local history could not be read."); }
        UpdateControls();
    }
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        FlowLayoutPanel panel = new() { AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, 4, 0, 4) };
        panel.Controls.AddRange(controls);
        return panel;
    }
    /// <summary>
    /// The label text is also set as the input's AccessibleName, and the top margin of 7 lines the
    /// label up with its input.
    /// </summary>
    private static Label LabelFor(string name, Control input) { input.AccessibleName = name; return new() { Text = name, AutoSize = true, Margin = new(3, 7, 3, 0) }; }
    private void Append(string message)
    {
        // The log is capped by length: once it exceeds 45,000 characters only its last 25,000 are
        // kept, so 46,000 characters shrink to 25,000 before the new line.
        if (log.TextLength > 45_000) log.Text = log.Text[^25_000..];
        log.AppendText(message + Environment.NewLine);
    }
}
