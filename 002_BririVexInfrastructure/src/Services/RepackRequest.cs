/*
 * Immutable records hold one repack header plus its list of output lines.
 */
namespace BririVex.Infrastructure.Services;

public sealed record RepackLineRequest(
    Guid ItemId,
    decimal PackSize,
    decimal Qty,
    decimal? Mrp = null,
    decimal? SalePrice = null);

/// <summary>
/// Only BulkItemId and Lines are required; every other member defaults to null, zero or false.
/// </summary>
public sealed record RepackRequest(
    Guid BulkItemId,
    IReadOnlyList<RepackLineRequest> Lines,
    decimal? BulkQty = null,
    Guid? BulkBatchId = null,
    DateOnly? Date = null,
    decimal PackingCost = 0m,
    bool CreateLots = false,
    DateOnly? MfgDate = null,
    DateOnly? ExpiryDate = null,
    string? Remarks = null);
