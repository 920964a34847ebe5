/*
 * Declares immutable records that carry one till session's report figures, with a per-payment-type
 * breakdown next to the cash totals.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>
/// One cashier's session on one till: the money the drawer should hold at close
/// and the count of every kind of sale.
/// </summary>
public sealed record SessionSummary(
    Guid SessionId,
    decimal OpeningFloat,
    int Bills,           // sale bills rung up
    decimal SalesTotal,
    decimal CashSales,   // cash taken at the till
    decimal CashRefunds, // cash handed back on returns
    int Returns,
    decimal ReturnsTotal,
    decimal CreditSales, // credit invoices issued
    int CancelledBills,
    decimal CancelledTotal,
    decimal ExpectedCash, // what the drawer should hold at close
    IReadOnlyList<TenderTotal> Tenders,
    DateTime From,
    DateTime To);

/// <summary>
/// One entry in the summary's Tenders list, pairing a payment type with its total Amount and a
/// Count.
/// </summary>
public sealed record TenderTotal(string Type, decimal Amount, int Count);
