/*
 * The desktop shell's own settings: the server address, the receipt printer, the direct-print flag
 * and the full-screen flag. Load reads them from a small XML file in the user's application-data
 * folder (defaults when there is none), Save writes them there, and Normalized tidies the address
 * and the printer name in place.
 */
using System.Xml.Serialization;

namespace BririVex.Desktop;

/// <summary>
/// What the shell remembers between launches. Settable throughout, so SettingsForm can build one
/// with an object initializer and Program can override the address of a loaded one.
/// </summary>
public sealed class DesktopSettings
{
    /// <summary>The address used when none is saved or the saved one is blank.</summary>
    public const string DefaultServerUrl = "http://localhost:5000";

    /// <summary>The back end's address, e.g. http://192.168.1.10:5000.</summary>
    public string ServerUrl { get; set; } = DefaultServerUrl;

    /// <summary>The printer receipts go to by name; empty means ask every time. Never null.</summary>
    public string ReceiptPrinter { get; set; } = "";

    /// <summary>Receipts go straight to <see cref="ReceiptPrinter"/> without a print dialog.</summary>
    public bool SilentReceipt { get; set; }

    /// <summary>The main window fills the screen with no title bar.</summary>
    public bool FullScreen { get; set; }

    /// <summary>
    /// The address as a base URI ending in "/", so relative paths such as "api/health" keep any
    /// base path. Throws <see cref="UriFormatException"/> when the address is not a valid one.
    /// </summary>
    public Uri ServerUri => new(ServerUrl.EndsWith("/") ? ServerUrl : ServerUrl + "/", UriKind.Absolute);

    /// <summary>The settings file: BririVex\desktop.xml in the user's application-data folder.</summary>
    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BririVex", "desktop.xml");

    /// <summary>
    /// Tidies these settings in place and returns them: the address and printer name are trimmed,
    /// a blank address becomes the default, an address without a scheme gets "http://", and a
    /// missing printer name becomes empty. An invalid address is left for ServerUri to reject.
    /// </summary>
    public DesktopSettings Normalized()
    {
        string url = (ServerUrl ?? "").Trim();
        if (url.Length == 0) url = DefaultServerUrl;
        else if (!url.Contains("://")) url = "http://" + url;
        ServerUrl = url;
        ReceiptPrinter = (ReceiptPrinter ?? "").Trim();
        return this;
    }

    /// <summary>The saved settings, normalized; the defaults when nothing has been saved.</summary>
    public static DesktopSettings Load()
    {
        if (!File.Exists(FilePath)) return new DesktopSettings();
        using var stream = File.OpenRead(FilePath);
        return ((DesktopSettings)new XmlSerializer(typeof(DesktopSettings)).Deserialize(stream)).Normalized();
    }

    /// <summary>Writes these settings to <see cref="FilePath"/>, creating its folder. May throw.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        using var stream = File.Create(FilePath);
        new XmlSerializer(typeof(DesktopSettings)).Serialize(stream, this);
    }
}
