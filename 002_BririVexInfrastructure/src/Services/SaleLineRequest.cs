using BririVex.Domain.Sales;

namespace BririVex.Infrastructure.Services;

/// <summary>The request entered for one line of the bill.</summary>
public sealed record SaleLineRequest(
    Guid ItemId,
    decimal Qty,
    Guid? BatchId = null,
    decimal? Price = null,
    decimal DiscountPercent = 0m,
    decimal DiscountAmount = 0m,
    decimal FreeQty = 0m,
    Guid? SalesmanId = null,
    string? SerialNumbers = null,
    string? ScannedBarcode = null);

/// <summary>A cash / cheque / card payment.</summary>
public sealed record TenderRequest(
    TenderType Type,
    decimal Amount,
    Guid? AccountId = null,
    decimal ChargePercent = 0m,
    string? Reference = null);
