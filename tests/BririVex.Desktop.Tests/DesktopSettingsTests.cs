/*
 * Tests of DesktopSettings: Normalized tidies in place, ServerUri rejects an invalid address, and
 * Save and Load round-trip through the application-data folder (redirected to a temporary folder
 * with XDG_CONFIG_HOME, which Mono reads for it).
 */
using System.IO;

namespace BririVex.Desktop.Tests;

/// <summary>
/// Checks DesktopSettings in two steps: Normalized is run on values set in memory, then Save and
/// Load are run against a throwaway configuration folder. The earlier XDG_CONFIG_HOME value is put
/// back and the folder is deleted however the test ends.
/// </summary>
public class DesktopSettingsTests
{
    [Fact]
    public void Normalized_tidies_in_place_and_ServerUri_rejects_an_invalid_address()
    {
        // null! gets past the nullable checks so that Normalized has to turn a null printer name
        // into an empty string.
        var s = new DesktopSettings { ServerUrl = "  192.168.1.10:5000/pos ", ReceiptPrinter = null! };
        Assert.Same(s, s.Normalized());
        Assert.Equal("http://192.168.1.10:5000/pos", s.ServerUrl);
        Assert.Equal("", s.ReceiptPrinter);
        // The base path /pos survives relative resolution, so ServerUri must end with a slash even
        // though ServerUrl does not.
        Assert.Equal("http://192.168.1.10:5000/pos/api/health", new Uri(s.ServerUri, "api/health").ToString());

        Assert.Equal(DesktopSettings.DefaultServerUrl, new DesktopSettings { ServerUrl = " " }.Normalized().ServerUrl);
        Assert.Equal("https://h/", new DesktopSettings { ServerUrl = "https://h/" }.Normalized().ServerUrl);
        Assert.Equal("EP", new DesktopSettings { ReceiptPrinter = " EP " }.Normalized().ReceiptPrinter);
        // An unparsable address passes Normalized; the UriFormatException comes only when
        // ServerUri is read.
        Assert.Throws<UriFormatException>(() => new DesktopSettings { ServerUrl = "http://a b" }.Normalized().ServerUri);
    }

    [Fact]
    public void Save_then_Load_round_trips_and_Load_without_a_file_gives_the_defaults()
    {
        string home = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
        // The prior value, possibly null, is kept so the finally block can put it back for later
        // tests.
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            Assert.StartsWith(home, DesktopSettings.FilePath);
            var d = DesktopSettings.Load();
            // No file exists yet in the new folder, so Load returns the defaults.
            Assert.Equal(("http://localhost:5000", "", false, false), (d.ServerUrl, d.ReceiptPrinter, d.SilentReceipt, d.FullScreen));

            new DesktopSettings { ServerUrl = "http://10.0.0.5:5000", ReceiptPrinter = "Counter 1", SilentReceipt = true, FullScreen = true }.Save();
            Assert.True(File.Exists(DesktopSettings.FilePath));
            var l = DesktopSettings.Load();
            Assert.Equal(("http://10.0.0.5:5000", "Counter 1", true, true), (l.ServerUrl, l.ReceiptPrinter, l.SilentReceipt, l.FullScreen));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
    }
}
