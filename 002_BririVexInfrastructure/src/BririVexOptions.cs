/*
 * Holds the server's mode and database provider, bound from the "BririVex" configuration section.
 */
namespace BririVex.Infrastructure;

/// <summary>How this install runs: its deployment mode and which database it uses.</summary>
public sealed class BririVexOptions
{
    public DeploymentMode Mode { get; set; } = DeploymentMode.Standalone;

    /// <summary>"SqlServer" (compared ignoring case) selects SQL Server; anything else SQLite.</summary>
    public string DatabaseProvider { get; set; } = "Sqlite";
}
