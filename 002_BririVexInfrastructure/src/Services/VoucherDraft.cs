/*
 * Immutable records that carry a voucher draft: its type and date, lines with debit and credit
 * amounts and optional payment-instrument details, and optional amounts allocated against open
 * bills.
 */
using System;
using System.Collections.Generic;

namespace BririVex.Infrastructure.Services;

public sealed record VoucherLine(Guid AccountId, decimal Debit, decimal Credit,
    string? Narration = null, string? PaymentMode = null, string? InstrumentNo = null, DateOnly? InstrumentDate = null);

public sealed record BillAllocationRequest(Guid OpenBillId, decimal Amount);

/// <summary>
/// Record equality compares Lines and Allocations by list reference, not by their contents.
/// </summary>
public sealed record VoucherDraft(
    BririVex.Domain.Accounting.VoucherType Type,
    DateOnly Date,
    IReadOnlyList<VoucherLine> Lines,
    string? Narration = null,
    Guid? CategoryId = null,
    string? Reference = null,
    string? Remarks = null,
    Guid? PartyId = null,
    IReadOnlyList<BillAllocationRequest>? Allocations = null);
