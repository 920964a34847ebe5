/*
 * Holds a production entry (a finished item made from components) and a repack entry (a bulk item
 * packed into smaller pack items), each with its lines. Production lines are the components used;
 * repack lines are the packs made.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Inventory;

/// <summary>Qty of a finished item made from the components in Lines; UnitCost = TotalCost / Qty.</summary>
public class ProductionEntry : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public DocumentStatus Status { get; set; }
    public Guid FinishedItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Qty { get; set; }

    /// <summary>The output batch.</summary>
    public Guid? BatchId { get; set; }
    public string? BatchNo { get; set; }
    public string? LotBarcode { get; set; }
    public DateOnly? MfgDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }

    /// <summary>ComponentCost is the sum of the lines' values; TotalCost adds OtherCost to it.</summary>
    public decimal ComponentCost { get; set; }
    public decimal OtherCost { get; set; }
    public decimal TotalCost { get; set; }
    public decimal UnitCost { get; set; }
    public string? Remarks { get; set; }
    public string? CancelReason { get; set; }
    public List<ProductionLine> Lines { get; set; } = new();
}

/// <summary>A component consumed by a production entry.</summary>
public class ProductionLine : Entity
{
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Value { get; set; }
}

/// <summary>BulkQty of a bulk item packed into the pack items in Lines (less WastageQty).</summary>
public class RepackEntry : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public DocumentStatus Status { get; set; }
    public Guid BulkItemId { get; set; }
    public Guid? BulkBatchId { get; set; }
    public string BulkCode { get; set; } = "";
    public string BulkName { get; set; } = "";
    public string BulkUnitCode { get; set; } = "";
    public decimal BulkQty { get; set; }
    public decimal BulkUnitCost { get; set; }
    public decimal BulkValue { get; set; }
    public decimal PackedQty { get; set; }
    public decimal WastageQty { get; set; }
    public int TotalPacks { get; set; }
    public decimal PackingCost { get; set; }
    public decimal TotalCost { get; set; }
    public DateOnly? MfgDate { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? Remarks { get; set; }
    public string? CancelReason { get; set; }
    public List<RepackLine> Lines { get; set; } = new();
}

/// <summary>Qty packs of one pack item (PackSize bulk units each) made by a repack entry.</summary>
public class RepackLine : Entity
{
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }
    public string? BatchNo { get; set; }
    public string? LotBarcode { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal PackSize { get; set; }
    public decimal Qty { get; set; }
    public decimal BulkQty { get; set; }
    public decimal Mrp { get; set; }
    public decimal SalePrice { get; set; }
    public decimal UnitCost { get; set; }
    public decimal Value { get; set; }
    public decimal LabelsPrinted { get; set; }
}
