/*
 * Holds a stock adjustment document and its lines: for each item (and batch) the quantity the
 * system held, the quantity found and the difference booked, valued at UnitCost.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Inventory;

/// <summary>A stock adjustment (physical count, damage or expiry) of a branch.</summary>
public class StockAdjustment : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public AdjustmentReason Reason { get; set; }
    public DocumentStatus Status { get; set; }
    public string? Remarks { get; set; }
    public List<StockAdjustmentLine> Lines { get; set; } = new();
}

/// <summary>One item of a stock adjustment; DifferenceQty is positive when stock is added.</summary>
public class StockAdjustmentLine : Entity
{
    public Guid DocumentId { get; set; }
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }
    public decimal SystemQty { get; set; }
    public decimal PhysicalQty { get; set; }
    public decimal DifferenceQty { get; set; }
    public decimal UnitCost { get; set; }
}

/// <summary>Why stock was adjusted; it picks the movement type booked.</summary>
public enum AdjustmentReason
{
    PhysicalCount,
    Damage,
    Expiry
}
