/*
 * Holds a batch (lot) of an item: its number and lot barcode, dates, and the MRP, prices and
 * landing cost that override the item's when above zero. SourceDocumentId and SupplierId name the
 * purchase, production or repack that created it.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>A batch of an item; stock is kept per (item, batch, branch) in the movement ledger.</summary>
public class Batch : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid ItemId { get; set; }
    public string? BatchNo { get; set; }

    /// <summary>The barcode printed on this lot's labels.</summary>
    public string? LotBarcode { get; set; }
    public decimal Mrp { get; set; }
    public decimal SalePrice { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal LandingCost { get; set; }
    public DateOnly? MfgDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public Guid? SourceDocumentId { get; set; }
    public Guid? SupplierId { get; set; }
    public decimal LabelsPrinted { get; set; }
}
