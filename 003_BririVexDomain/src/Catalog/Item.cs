/*
 * Holds the item master and the rows that hang off it: extra barcodes (a barcode may stand for a
 * pack of several units), price tiers (quantity breaks and named rate levels) and alternative
 * units. The child rows point back at the item by ItemId; the item's lists start empty, so rows
 * can be added to a new item before it is saved.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>
/// A stock item. Prices here are the item defaults; a batch may carry its own MRP, prices and
/// landing cost, which win when above zero.
/// </summary>
public class Item : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Name in the local script, printed on bilingual bills and labels.</summary>
    public string? LocalName { get; set; }
    public string? ShortName { get; set; }
    public string? Description { get; set; }

    /// <summary>Category; brand, size, colour and style point at <see cref="Lookup"/> rows of those groups.</summary>
    public Guid? CategoryId { get; set; }
    public Guid? BrandId { get; set; }
    public Guid? SizeId { get; set; }
    public Guid? ColourId { get; set; }
    public Guid? StyleId { get; set; }

    public Guid UnitId { get; set; }
    public Guid TaxRateId { get; set; }
    public string? HsnCode { get; set; }
    public Guid? DefaultSupplierId { get; set; }

    public decimal Mrp { get; set; }
    public decimal SalePrice { get; set; }
    public decimal WholesalePrice { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal LandingCost { get; set; }
    public decimal MarginPercent { get; set; }
    public decimal ParcelPrice { get; set; }
    public decimal LabourCost { get; set; }

    /// <summary>Selling prices include GST unless this is cleared.</summary>
    public bool PriceIncludesTax { get; set; } = true;
    public bool AllowPriceOverride { get; set; }
    public bool AllowNegativeStock { get; set; }
    public bool TrackBatches { get; set; }
    public bool TrackExpiry { get; set; }

    /// <summary>Sold by weight; <see cref="ScalePlu"/> is the PLU the weighing scale prints in its barcode.</summary>
    public bool IsWeighed { get; set; }
    public string? ScalePlu { get; set; }

    public decimal MinStock { get; set; }
    public decimal ReorderLevel { get; set; }
    public decimal ReorderQty { get; set; }
    public string? StoreLocation { get; set; }
    public string? Remarks { get; set; }
    public int DisplayOrder { get; set; }

    /// <summary>For a pack item made by repacking: the bulk item it is packed from and the bulk quantity per pack.</summary>
    public Guid? RepackFromItemId { get; set; }
    public decimal RepackPackSize { get; set; }

    /// <summary>A new item is active.</summary>
    public bool IsActive { get; set; } = true;

    public List<ItemBarcode> Barcodes { get; set; } = new();
    public List<ItemPriceTier> PriceTiers { get; set; } = new();
    public List<ItemUnitConversion> UnitConversions { get; set; } = new();
}

/// <summary>A barcode of an item. Scanning it gives <see cref="PackQty"/> units (1 unless the barcode is on a pack).</summary>
public class ItemBarcode : Entity
{
    public Guid ItemId { get; set; }
    public string Barcode { get; set; } = "";
    public decimal PackQty { get; set; } = 1m;
}

/// <summary>
/// A price tier of an item. With Level null it is a quantity break for a pricing mode (from
/// MinQty up); with a Level ("Rate 1".."Rate 3") it is a named rate level.
/// </summary>
public class ItemPriceTier : Entity
{
    public Guid ItemId { get; set; }
    public PricingMode Mode { get; set; }
    public string? Level { get; set; }
    public decimal MinQty { get; set; }
    public decimal Price { get; set; }
}

/// <summary>An alternative unit of an item: one <see cref="UnitId"/> is Factor base units.</summary>
public class ItemUnitConversion : Entity
{
    public Guid ItemId { get; set; }
    public Guid UnitId { get; set; }
    public decimal Factor { get; set; }
}
