/*
 * Holds one line of a supplier purchase document as a plain data entity, tied to its document by
 * DocumentId and ordered by LineNo. It carries quantities, pack rates, several discount fields,
 * the GST split into CGST, SGST, IGST and cess, landing cost, sale prices with margins, and batch,
 * expiry and label data. It holds no logic, so every amount is stored exactly as it is set.
 */
using BririVex.Domain.Common;
namespace BririVex.Domain.Purchasing;

public class PurchaseLine : Entity
{
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ItemId { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so readers never need a null check.
    /// </summary>
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public Guid? BatchId { get; set; }
    public string? HsnCode { get; set; }
    public decimal Packs { get; set; }
    public decimal Qty { get; set; }
    public decimal FreeQty { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0, so a line that never sets it counts one unit per pack.
    /// </summary>
    public decimal PerPack { get; set; } = 1m;
    public decimal PackRate { get; set; }
    public decimal Rate { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal Discount1 { get; set; }
    public decimal Discount2 { get; set; }
    public decimal SpecialDiscount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal GstPercent { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal NetAmount { get; set; }
    public decimal LandingCost { get; set; }
    public decimal Mrp { get; set; }
    public decimal SalePrice { get; set; }
    public decimal SaleMarginPercent { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal WholesaleMarginPercent { get; set; }
    public string? BatchNo { get; set; }
    public string? LotBarcode { get; set; }
    public DateOnly? MfgDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? SerialNumbers { get; set; }
    public decimal LabelsPrinted { get; set; }
    public string? PriceTiersJson { get; set; }
}
