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
