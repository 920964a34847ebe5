/*
 * Models a purchase bill received from a supplier: a header with a supplier snapshot, tax and
 * charge totals and payment details, plus a list of PurchaseLine rows. Header flags govern how the
 * bill is treated. RatesIncludeTax marks its rates as tax-inclusive, IsTaxInvoice separates a GST
 * purchase from a trading one, and UpdateItemPrices lets the save change item prices. Unlike a
 * sales bill, freight is held in flat columns rather than in a ChargeLine.
 */
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;

namespace BririVex.Domain.Purchasing;

/// <summary>
/// A direct purchase / GRN. Landing cost per unit is computed
/// at line level with weight allocation; stock enters via <see cref="Inventory.StockMovement"/>.
/// </summary>
public class PurchaseDocument : Entity, IBranchScoped, IPostedDocument
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }

    public string Number { get; set; } = "";

    public PurchaseKind Kind { get; set; }

    public DocumentStatus Status { get; set; }
    public DateOnly Date { get; set; }

    // --- supplier bill -----------------------------------------------------------------------
    public Guid SupplierId { get; set; }

    /// <summary>Snapshot of the supplier's GSTIN at the time of billing (parties are edited in place).</summary>
    public string? SupplierGstin { get; set; }

    /// <summary>
    /// The supplier name is stored as text beside SupplierId, in the same way as the GSTIN
    /// snapshot.
    /// </summary>
    public string SupplierName { get; set; } = "";
    public string? SupplierInvoiceNo { get; set; }
    public DateOnly? SupplierInvoiceDate { get; set; }
    public DateOnly? DueDate { get; set; }
    public bool IsInterState { get; set; }

    /// <summary>When true the line rates are MRP-style and the supplier's stated tax is print-only.</summary>
    public bool RatesIncludeTax { get; set; }

    /// <summary>Config(148): the legacy "Tax Invoice" checkbox, default checked. When unchecked the bill is a trading purchase: tax is printed but not recorded as GST.</summary>
    public bool IsTaxInvoice { get; set; } = true;

    /// <summary>
    /// Config(205): update each item's sale/purchase price when the bill is saved with PRICE UPDATE.
    /// Default On — a bill does.
    /// </summary>
    public bool UpdateItemPrices { get; set; } = true;
    public bool ReverseCharge { get; set; }
    public string? EwayBillNo { get; set; }
    public Guid? ReferenceDocumentId { get; set; }

    // --- totals (header columns the legacy duplicated across full/trading/direct tables) -------
    public decimal GrossAmount { get; set; }
    /// <summary>
    /// The totals are stored, not computed here; whatever saves the bill must keep them consistent
    /// with the lines.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }

    /// <summary>Freight is allocated into item cost though printed separately.</summary>
    public decimal FreightAmount { get; set; }

    /// <summary>The GST rate on freight.</summary>
    public decimal FreightGstPercent { get; set; }

    /// <summary>
    /// Stored beside its rate; freight of 500 at 18% would carry 90.
    /// </summary>
    public decimal FreightGstAmount { get; set; }

    public decimal LoadingAmount { get; set; }
    /// <summary>
    /// TcsAmount and SpecialDiscount are separate header adjustments, stored alongside RoundOff and
    /// NetAmount.
    /// </summary>
    public decimal TcsAmount { get; set; }
    public decimal SpecialDiscount { get; set; }
    public decimal RoundOff { get; set; }
    public decimal NetAmount { get; set; }

    /// <summary>The supplier's own tax amount, kept for the mismatch report (PURCHASE_AMT vs bill total).</summary>
    public decimal SupplierStatedTax { get; set; }

    // --- payment -----------------------------------------------------------------------------
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// Optional; names the account that PaidAmount came from.
    /// </summary>
    public Guid? PaidFromAccountId { get; set; }
    public string? PaymentReference { get; set; }

    public string? Remarks { get; set; }

    /// <summary>
    /// Starts empty, so a new bill has no lines until they are added.
    /// </summary>
    public List<PurchaseLine> Lines { get; set; } = new();
}
