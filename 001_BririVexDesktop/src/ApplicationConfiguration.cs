/*
 * The Windows Forms start-up setup that the compiler generates as ApplicationConfiguration on
 * .NET 6 and later, written out for .NET Framework 4.8.
 */
namespace BririVex.Desktop;

/// <summary>Sets up Windows Forms before the first window is created.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Turns on visual styles and has controls draw text with GDI (not GDI+) by default.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
