using System.Security.Cryptography;
using BririVex.Domain.Accounting;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Inputs for a simple Expense/Income voucher, with optional GST split.
/// </summary>
public sealed record ExpenseIncomeRequest(
    DateOnly Date,
    Guid LedgerId,
    decimal Amount,
    MoneyLeg Money,
    Guid? CategoryId = null,
    decimal GstPercent = 0m,
    bool InterState = false,
    string? Reference = null,
    string? Narration = null,
    string? Remarks = null);

/// <summary>
/// Inputs for a Contra voucher (transfer from one account to another).
/// No ledger by design.
/// </summary>
public sealed record ContraRequest(
    DateOnly Date,
    Guid FromAccountId,
    Guid ToAccountId,
    decimal Amount,
    string? PayMode = null,
    string? InstrumentNo = null,
    DateOnly? InstrumentDate = null,
    string? Reference = null,
    string? Narration = null);

/// <summary>
/// Inputs for a ledger-scoped Receipt / Payment voucher (money received from
/// / paid to a ledger).
/// </summary>
public sealed record LedgerVoucherRequest(
    DateOnly Date,
    bool IsReceipt,
    Guid LedgerId,
    decimal Amount,
    MoneyLeg Money,
    string? Reference = null,
    string? Narration = null,
    string? Remarks = null);
