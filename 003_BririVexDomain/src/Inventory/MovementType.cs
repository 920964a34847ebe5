/*
 * What caused a stock movement. Opening is special: an item's opening stock is tracked apart from
 * the moves that follow it.
 */
namespace BririVex.Domain.Inventory;

public enum MovementType
{
    Opening,
    PurchaseInvoice,
    PurchaseReturn,
    Sale,
    SaleReturn,

    /// <summary>Stock received from another branch.</summary>
    StockIn,
    AdjustmentIn,
    AdjustmentOut,

    /// <summary>A physical-count correction, in either direction.</summary>
    InventoryRevaluation,
    Damaged,
    Expiry,
    ProductionConsume,
    ProductionProduced,
    RepackIn,
    RepackOut
}
