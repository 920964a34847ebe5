namespace BririVex.Infrastructure.Services.Reports;

/// <summary>
/// Inventory Analysis scope. Like <see cref="ReportScope"/> it is applied
/// to the query, so the filtering stays inside the EF translation.
/// </summary>
public sealed record StockFilter(
    System.Guid? CategoryId = null,
    System.Guid? BrandId = null,
    string? Search = null,
    /// <summary>From-item → to-item inventory report: when set, restrict to one SKU.</summary>
    System.Guid? ItemId = null);
