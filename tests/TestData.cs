// The tests share one data folder and vault, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MineMaps.Desktop.Tests;

using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A temporary data folder for the program, set before Program.AppData is first read so no real
/// user data is touched, and a way to run the program and the scanner scripts as the window does.
/// </summary>
static class TestData
{
    internal static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "minemaps-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// The program under mono, as the scanner calls its vault helper.
    /// </summary>
    internal static readonly string Vault = Path.Combine(Home, "vault");

    static TestData()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        File.WriteAllText(Vault, $"#!/bin/sh\nexec mono \"{Path.Combine(AppContext.BaseDirectory, "MineMaps.Desktop.exe")}\" \"$@\"\n");
        Process.Start("chmod", $"+x \"{Vault}\"")!.WaitForExit();
    }

    /// <summary>
    /// Runs a program (a path from the repo root) with the data folder and vault set, writes the input and waits for the exit.
    /// </summary>
    internal static (int Exit, string Output) Run(string file, string arguments, string? input = null, params (string Name, string Value)[] environment)
    {
        ProcessStartInfo startInfo = new(Path.Combine(Root, file), arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Root };
        startInfo.Environment["XDG_DATA_HOME"] = Home;
        startInfo.Environment["MC_DESKTOP_VAULT"] = Vault;
        foreach (var (name, value) in environment) startInfo.Environment[name] = value;
        using Process process = Process.Start(startInfo)!;
        if (input is not null) process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Starts a stand-in server from stubs/ on a free loopback port and waits until it accepts.
    /// </summary>
    internal static (Process Server, int Port) Serve(string script)
    {
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Process server = Process.Start(new ProcessStartInfo("node", $"stubs/{script} {port}") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Root })!;
        for (int attempt = 0; attempt < 150; attempt++)
        {
            try { using TcpClient client = new("127.0.0.1", port); return (server, port); }
            catch (SocketException) { Thread.Sleep(200); }
        }
        server.Kill();
        throw new TimeoutException(script + " did not start.");
    }
}
