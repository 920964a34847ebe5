/*
 * The main window: shows the server's pages at the configured address in Windows Forms' own
 * WebBrowser control, opens SettingsForm from its menu and applies the result, and gives the page
 * an object for scripting (window.external) that lists printers and prints raw receipt bytes.
 */
using System.Runtime.InteropServices;

namespace BririVex.Desktop;

/// <summary>
/// The shell's window. It keeps the current settings: full screen when FullScreen is set, the
/// pages at ServerUri, and the receipt printer and direct-print flag for the page's receipts.
/// </summary>
public sealed class MainForm : Form
{
    private readonly WebBrowser _browser = new() { Dock = DockStyle.Fill };
    private DesktopSettings _settings;
    private Uri? _shown;

    public MainForm(DesktopSettings settings)
    {
        _settings = settings;
        Text = "BririVex";
        Icon = Program.AppIcon;
        Size = new Size(1280, 800);
        var menu = new MenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => OpenSettings());
        _browser.ObjectForScripting = new Bridge(this);
        Controls.Add(_browser);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // Applied once the message loop runs, so an invalid saved address shows the error box over
        // an open window, where Settings can correct it.
        Load += (_, _) => Apply();
    }

    /// <summary>
    /// Shows the settings dialog and applies its Result, which on Cancel is the very object it
    /// was given.
    /// </summary>
    private void OpenSettings()
    {
        using var dialog = new SettingsForm(_settings);
        dialog.ShowDialog(this);
        _settings = dialog.Result;
        Apply();
    }

    /// <summary>
    /// Applies full-screen mode, and loads the server's pages when the address is not the one
    /// already shown. An invalid address throws from ServerUri.
    /// </summary>
    private void Apply()
    {
        FormBorderStyle = _settings.FullScreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
        // Restoring before maximizing makes the borderless window cover the taskbar too.
        if (_settings.FullScreen) { WindowState = FormWindowState.Normal; WindowState = FormWindowState.Maximized; }
        var uri = _settings.ServerUri;
        if (uri != _shown) _browser.Navigate(_shown = uri);
    }

    /// <summary>Asks the user for a printer; null when the dialog is cancelled.</summary>
    private string? PickPrinter()
    {
        using var dialog = new PrintDialog { UseEXDialog = true };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.PrinterSettings.PrinterName : null;
    }

    /// <summary>The page's window.external: the printer list and receipt printing.</summary>
    [ComVisible(true)]
    public sealed class Bridge
    {
        private readonly MainForm _form;

        internal Bridge(MainForm form) => _form = form;

        /// <summary>
        /// Printing.List as a JSON array of {name, isDefault, offline, port, status}, the default
        /// printer first.
        /// </summary>
        public string ListPrinters() => "[" + string.Join(",", Printing.List().Select(p =>
            $"{{\"name\":{Json(p.Name)},\"isDefault\":{Json(p.IsDefault)},\"offline\":{Json(p.Offline)},\"port\":{Json(p.Port)},\"status\":{Json(p.Status)}}}")) + "]";

        /// <summary>
        /// Prints raw receipt bytes, given as base64. The connection "network" sends them to
        /// host:port; any other goes to the receipt printer in the settings when direct printing
        /// is on and one is chosen, else to the printer the user picks. Returns "" when the
        /// receipt was sent, else the message for the cashier.
        /// </summary>
        public string PrintReceipt(string connection, string host, int port, string base64)
        {
            try
            {
                string? printer = null;
                if (connection != "network")
                {
                    var s = _form._settings;
                    printer = s.SilentReceipt && s.ReceiptPrinter.Length > 0 ? s.ReceiptPrinter : _form.PickPrinter();
                    if (printer is null) return "Printing cancelled.";
                }
                Printing.SendRaw(connection, printer, host, port, Convert.FromBase64String(base64), "Receipt");
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        private static string Json(bool b) => b ? "true" : "false";

        private static string Json(string? s) =>
            s is null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
