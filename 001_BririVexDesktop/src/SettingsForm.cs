/*
 * Shows a fixed-size dialog that edits the server address, the receipt printer, the direct-print
 * flag and the full-screen flag. The constructor fills the controls from the given settings and
 * lays them out in a two-column grid. Test probes the typed address without saving anything. Save
 * builds new settings from the controls, normalizes them into Result and writes them. Result
 * starts as the given settings, so a cancelled dialog hands back exactly what the caller passed
 * in.
 */
using System.Drawing.Printing;
using System.Net.Http;
using System.Windows.Forms;

namespace BririVex.Desktop;

/// <summary>
/// The native settings window: the server address (with a connection test), the receipt
/// printer chosen by name instead of the system default, and full-screen mode.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// This entry is always listed first, and saving with it selected stores an empty printer name.
    /// </summary>
    private const string Ask = "(Ask every time)";

    private readonly TextBox _url = new() { Width = 330 };
    private readonly ComboBox _printer = new() { Width = 330, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _silent = new() { Text = "Print receipts straight to this printer (no print dialog)", AutoSize = true };
    private readonly CheckBox _full = new() { Text = "Full screen (no title bar) — for counters", AutoSize = true };
    private readonly Label _test = new() { AutoSize = true, ForeColor = Color.DimGray };

    public DesktopSettings Result { get; private set; }

    public SettingsForm(DesktopSettings current)
    {
        Result = current;
        Text = "GalveNia settings";
        Icon = Program.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        Font = new Font("Segoe UI", 9.5f);

        _url.Text = current.ServerUrl;
        _printer.Items.Add(Ask);
        foreach (string name in PrinterSettings.InstalledPrinters) _printer.Items.Add(name);
        // An empty saved name, or a printer that is no longer installed, falls back to the Ask
        // entry, so the list never opens with nothing selected.
        _printer.SelectedItem = current.ReceiptPrinter.Length > 0 && _printer.Items.Contains(current.ReceiptPrinter)
            ? current.ReceiptPrinter : Ask;
        _silent.Checked = current.SilentReceipt;
        _full.Checked = current.FullScreen;

        var test = new Button { Text = "Test", AutoSize = true };
        // The async handler returns to the message loop at the first await, so the dialog stays
        // responsive during the check.
        test.Click += async (_, _) => await TestAsync();

        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // The Save button carries DialogResult OK, so the dialog closes after this handler runs
        // even when writing the settings fails.
        save.Click += (_, _) => Save();
        AcceptButton = save;
        CancelButton = cancel;

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        var urlRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        urlRow.Controls.Add(_url);
        urlRow.Controls.Add(test);
        Row(grid, "Server address", urlRow);
        // The empty label fills the first column so that the test result sits under the address
        // box.
        grid.Controls.Add(new Label()); grid.Controls.Add(_test);
        grid.Controls.Add(new Label { Text = "e.g. http://localhost:5000 on the server PC, http://192.168.1.10:5000 on a counter", AutoSize = true, ForeColor = Color.DimGray });
        // Controls[^1] is the hint label just added, and spanning both columns keeps it out of the
        // narrow label column.
        grid.SetColumnSpan(grid.Controls[^1], 2);
        Row(grid, "Receipt printer", _printer);
        grid.Controls.Add(new Label()); grid.Controls.Add(_silent);
        grid.Controls.Add(new Label()); grid.Controls.Add(_full);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(save);

        Controls.Add(grid);
        Controls.Add(buttons);
    }

    private async Task TestAsync()
    {
        // Only the address is taken from the form and it is normalized as Save does, so Test
        // checks the address that would be saved.
        DesktopSettings candidate = new DesktopSettings { ServerUrl = _url.Text }.Normalized();
        _test.ForeColor = Color.DimGray;
        _test.Text = "Checking…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            // An invalid address, a four-second timeout or a refused connection all throw and are
            // shown as "Not reachable" by the catch.
            using var response = await http.GetAsync(new Uri(candidate.ServerUri, "api/health"));
            _test.ForeColor = response.IsSuccessStatusCode ? Color.ForestGreen : Color.Firebrick;
            // Any non-success code is shown as its number, e.g. a 404 gives "Server answered 404."
            _test.Text = response.IsSuccessStatusCode ? "Connected." : $"Server answered {(int)response.StatusCode}.";
        }
        catch (Exception ex)
        {
            _test.ForeColor = Color.Firebrick;
            _test.Text = $"Not reachable: {ex.Message}";
        }
    }

    private void Save()
    {
        var candidate = new DesktopSettings
        {
            ServerUrl = _url.Text,
            ReceiptPrinter = _printer.SelectedItem is string s && s != Ask ? s : "",
            SilentReceipt = _silent.Checked,
            FullScreen = _full.Checked,
        };
        // Result is replaced before writing, so when Save throws the warning appears but the
        // caller still receives the new settings.
        Result = candidate.Normalized();
        try { Result.Save(); }
        catch (Exception ex) { MessageBox.Show(this, $"Could not save the settings: {ex.Message}", "GalveNia", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// TableLayoutPanel fills its cells left to right, so every row must add exactly two controls
    /// to keep labels in the first column.
    /// </summary>
    private static void Row(TableLayoutPanel grid, string label, Control c)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 8, 12, 0) });
        grid.Controls.Add(c);
    }
}
