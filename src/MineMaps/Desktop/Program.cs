/*
 * Starts the app: "--vault <action> <name>" runs the credential helper with no UI and returns its
 * exit code. Otherwise it opens the main window, at most once per session.
 */
using System.Windows.Forms;
using System;
using System.IO;
using System.Threading;

namespace MineMaps.Desktop;

static class Program
{
    internal static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MineMaps Desktop");

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "--vault") return CredentialVault.Run(args[1], args[2]);
        ApplicationConfiguration.Initialize();
        // A second launch in the same session finds the mutex owned, shows a message and exits
        // with 0.
        using var lifetime = new Mutex(true, @"Local\MineMapsDesktop", out var newInstance);
        if (!newInstance)
        {
            MessageBox.Show("MineMaps Desktop is already open.");
            return 0;
        }
        Application.Run(new DesktopWindow());
        return 0;
    }
}
