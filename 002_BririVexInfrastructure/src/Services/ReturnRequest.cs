/*
 * Immutable records carry return input into the service layer, and two requests holding equal
 * values compare equal.
 */
using BririVex.Domain.Catalog;
using BririVex.Domain.Inventory;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Only item and quantity are required; batch, source line and price default to null, and both
/// discounts to zero.
/// </summary>
public sealed record ReturnLineRequest(
    Guid ItemId, decimal Qty,
    Guid? BatchId = null,
    Guid? SourceLineId = null,
    decimal? Price = null,
    decimal DiscountPercent = 0,
    decimal DiscountAmount = 0);

/// <summary>
/// BillId has no default but may be null.
/// </summary>
public sealed record ReturnRequest(
    Guid ClientDocumentId,
    Guid? BillId,
    IReadOnlyList<ReturnLineRequest> Lines,
    RefundMode RefundMode,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? CustomerMobile = null,
    PricingMode PricingMode = PricingMode.Retail,
    string? Remarks = null,
    DateOnly? Date = null);
