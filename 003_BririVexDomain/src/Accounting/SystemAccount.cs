/*
 * The roles a ledger can play for the posting services, one per ledger: setup creates one account
 * for each role, the default posting accounts screen moves a role to another account, and the
 * services find a ledger by its role. None (0) marks an ordinary ledger and Cash is 1.
 */
namespace BririVex.Domain.Accounting;

public enum SystemAccount
{
    None = 0,
    Cash = 1,
    Sales,
    SalesReturn,
    Purchase,
    PurchaseReturn,
    OutputCgst,
    OutputSgst,
    OutputIgst,
    OutputCess,
    InputCgst,
    InputSgst,
    InputIgst,
    InputCess,

    /// <summary>Rounding difference of sales and purchase bills.</summary>
    RoundOff,

    /// <summary>Less amount and bill discounts given on sales.</summary>
    DiscountAllowed,
    DiscountReceived,
    FreightInward,
    FreightOutward,

    /// <summary>Card / wallet surcharge collected on a bill.</summary>
    CardChargesCollected,

    /// <summary>Shift closing difference between expected and counted cash.</summary>
    CashShortExcess,

    /// <summary>The other side of a stock adjustment (damage, expiry, physical count).</summary>
    StockAdjustment,

    /// <summary>Stock in hand, debited when an adjustment adds stock and credited when it removes stock.</summary>
    Stock,

    /// <summary>The party ledger of bills without a customer ledger.</summary>
    WalkInCustomer,

    /// <summary>Loyalty points redeemed as payment.</summary>
    LoyaltyRedeemed,
    OpeningBalanceDifference
}
