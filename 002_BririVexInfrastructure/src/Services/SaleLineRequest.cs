using BririVex.Domain.Sales;

namespace BririVex.Infrastructure.Services;

/// <summary>الطلب المُدخَل لبند واحد في الفاتورة.</summary>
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

/// <summary>دفعة النقدية/الشيك/الشبكة.</summary>
public sealed record TenderRequest(
    TenderType Type,
    decimal Amount,
    Guid? AccountId = null,
    decimal ChargePercent = 0m,
    string? Reference = null);
