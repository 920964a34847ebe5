/*
 * Defines one row of the stock movement ledger, scoped to company and branch, recording a quantity
 * moved in or out for an item and optional batch on a date. The source document fields are
 * nullable, so a movement can stand without a voucher.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Inventory;

/// <summary>
/// Single ledger of all physical stock moves (purchases, sales, returns, openings, transfers, manufacturing, corrections).
/// Source of truth for stock reports — Stock = SUM(In) − SUM(Out) per (Item, Batch, Branch).
/// </summary>
public class StockMovement : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }

    public MovementType Type { get; set; }
    public DateOnly Date { get; set; }

    public Guid? DocumentId { get; set; }      // voucher that caused this
    public Guid? DocumentLineId { get; set; }  // which line
    public string? DocumentNumber { get; set; }

    /// <summary>
    /// Inward and outward quantities are kept in separate columns rather than one signed quantity;
    /// Value is stored on its own, not computed here from UnitCost.
    /// </summary>
    public decimal InQty { get; set; }
    public decimal OutQty { get; set; }

    /// <summary>Unit cost at the time of this move (used for stock-value reports and COGS).</summary>
    public decimal UnitCost { get; set; }

    /// <summary>Monetary value of the move.</summary>
    public decimal Value { get; set; }
}
