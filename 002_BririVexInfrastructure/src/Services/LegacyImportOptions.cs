/*
 * Immutable records carry an import run's settings and a per-company summary, while the mutable
 * result class gathers counters and message lists during a run.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>
/// Every switch except UpdateExisting defaults to true, so supplying only the connection string and
/// suffix requests everything with UpdateExisting off.
/// </summary>
public sealed record LegacyImportOptions(
    string ConnectionString,
    string Suffix,
    bool Items = true,
    bool Parties = true,
    bool OpeningStock = true,
    bool OutstandingAsOpening = true,
    bool UpdateExisting = false,
    bool ClearMrpWhenRateAbove = true);

public sealed record LegacyCompany(string Suffix, int Items, int Customers, int Suppliers, string Name);

public sealed class LegacyImportResult
{
    public int ItemsCreated { get; set; }
    public int ItemsUpdated { get; set; }
    public int ItemsSkipped { get; set; }
    public int CustomersCreated { get; set; }
    public int SuppliersCreated { get; set; }
    public int PartiesSkipped { get; set; }
    public int CategoriesCreated { get; set; }
    public int LookupsCreated { get; set; }
    public int UnitsCreated { get; set; }
    public int OpeningStockRows { get; set; }
    /// <summary>
    /// These lists are get-only and created per instance, so callers add to them but cannot replace
    /// them.
    /// </summary>
    public List<string> Warnings { get; } = new();
    public List<string> NegativeStock { get; } = new();
    public List<string> MrpCleared { get; } = new();
}
