using BririVex.Domain.Inventory;

namespace BririVex.Infrastructure.Services;

/// <summary>Counted lines for one adjustment voucher.</summary>
/// <param name="Qty">Signed delta. In a physical count this is <c>physical − system</c>, computed by the caller.</param>
/// <param name="PhysicalQty">The counted on-shelf quantity. Set only in a physical count. Null in a plain delta voucher.</param>
public sealed record AdjustmentLineRequest(Guid ItemId, Guid? BatchId = null, decimal Qty = 0m, decimal? PhysicalQty = null);

/// <summary>One stock adjustment voucher with its lines.</summary>
public sealed record AdjustmentRequest(Guid ClientDocumentId, AdjustmentReason Reason, IReadOnlyList<AdjustmentLineRequest> Lines,
    bool PhysicalCount = false, DateOnly? Date = null, string? Remarks = null);
