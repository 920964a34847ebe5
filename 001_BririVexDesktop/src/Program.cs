/*
 * Starts the desktop shell: sets up Windows Forms, shows UI-thread exceptions in a message box
 * instead of ending the process, loads the saved settings, applies a --server override and runs
 * the main window.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BririVex.Desktop;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // With CatchException, exceptions on the UI thread go to the ThreadException handler
        // below.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            MessageBox.Show(e.Exception.Message, "GalveNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        // `--server URL` overrides the saved address for this launch (useful for kiosks and
        // for pointing a counter PC at a server that isn't this machine).
        var s = DesktopSettings.Load();
        // The flag is matched ignoring case, and only the first occurrence counts. A trailing
        // --server with no value after it is ignored.
        int i = Array.FindIndex(args, a => a.Equals("--server", StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && i + 1 < args.Length)
        {
            s.ServerUrl = args[i + 1];
            s.Normalized();
        }

        Application.Run(new MainForm(s));
    }

    /// <summary>The application icon, loaded from the embedded resource.</summary>
    public static Icon AppIcon { get; } = LoadIcon();

    private static Icon LoadIcon()
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("bririvex.ico");
        // When the embedded resource is missing, the standard application icon is used, so startup
        // still succeeds.
        return stream is null ? SystemIcons.Application : new Icon(stream);
    }
}
