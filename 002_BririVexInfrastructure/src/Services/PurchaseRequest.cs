using BririVex.Domain.Purchasing;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// A purchase, debit note or credit note to be posted against a supplier.
/// </summary>
public sealed record PurchaseRequest(
    Guid ClientDocumentId,
    PurchaseKind Kind,
    Guid SupplierId,
    IReadOnlyList<PurchaseLineRequest> Lines,
    DateOnly? Date = null,
    string? SupplierInvoiceNo = null,
    DateOnly? SupplierInvoiceDate = null,
    DateOnly? DueDate = null,
    bool IsTaxInvoice = true,
    bool RatesIncludeTax = false,
    decimal FreightAmount = 0m,
    decimal FreightGstPercent = 0m,
    decimal LoadingAmount = 0m,
    decimal SpecialDiscount = 0m,
    decimal SupplierStatedTax = 0m,
    decimal PaidAmount = 0m,
    Guid? PaidFromAccountId = null,
    string? PaymentReference = null,
    bool UpdateItemPrices = true,
    string? EwayBillNo = null,
    Guid? ReferenceDocumentId = null,
    string? Remarks = null);

/// <summary>
/// One keyed purchase row: packs × units per pack at a pack rate, with its discounts, GST rate,
/// selling prices and batch details.
/// </summary>
public sealed record PurchaseLineRequest(
    Guid ItemId,
    decimal Packs,
    decimal PerPack = 1m,
    decimal PackRate = 0m,
    decimal FreeQty = 0m,
    decimal DiscountPercent = 0m,
    decimal DiscountAmount = 0m,
    decimal SpecialDiscount = 0m,
    decimal GstPercent = 0m,
    decimal Mrp = 0m,
    decimal SalePrice = 0m,
    decimal SaleMarginPercent = 0m,
    decimal WholesalePrice = 0m,
    decimal WholesaleMarginPercent = 0m,
    Guid? BatchId = null,
    string? BatchNo = null,
    string? LotBarcode = null,
    DateOnly? MfgDate = null,
    DateOnly? ExpiryDate = null);

/// <summary>Per-line figures in the transaction currency.</summary>
public sealed record PurchaseLineCalc(
    decimal Qty,
    decimal Rate,
    decimal Gross,
    decimal Discount,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    decimal Net,
    decimal LandingCost);
