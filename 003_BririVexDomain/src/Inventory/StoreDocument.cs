/*
 * Holds the store documents (goods inward, goods issue and damage) with
 * their lines, and the branch-to-branch transfer whose lines travel as JSON until the receiving
 * branch books them.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Inventory;

/// <summary>A store document of a branch. OtherBranchId and TransferId are set on transfers.</summary>
public class StoreDocument : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public StoreDocKind Kind { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public DocumentStatus Status { get; set; }
    public Guid? OtherBranchId { get; set; }
    public Guid? TransferId { get; set; }
    public string? Reason { get; set; }
    public string? Remarks { get; set; }
    public string? CancelReason { get; set; }
    public decimal TotalQty { get; set; }
    public decimal TotalValue { get; set; }
    public List<StoreDocumentLine> Lines { get; set; } = new();
}

/// <summary>One item line of a store document; Value = Qty × UnitCost.</summary>
public class StoreDocumentLine : Entity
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

    /// <summary>Per-line reason, e.g. "Damage" or "Expiry".</summary>
    public string? Reason { get; set; }
}

public enum StoreDocKind
{
    GoodsInward,
    GoodsIssue,
    Damage
}

/// <summary>
/// Stock sent from one branch to another. It stays Posted (in transit) until the receiving branch
/// books it (Received), or Cancelled if the sender cancels it first.
/// </summary>
public class StockTransfer : Entity
{
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public Guid FromBranchId { get; set; }
    public Guid ToBranchId { get; set; }
    public DocumentStatus Status { get; set; }
    public bool Received { get; set; }
    public string? Remarks { get; set; }

    /// <summary>The lines as a JSON list of <see cref="TransferLine"/>.</summary>
    public string LinesJson { get; set; } = "";
}

/// <summary>One line of a stock transfer (kept as JSON in <see cref="StockTransfer.LinesJson"/>).</summary>
public class TransferLine
{
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Qty { get; set; }
    public decimal UnitCost { get; set; }
}
