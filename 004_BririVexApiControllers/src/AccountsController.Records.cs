/*
 * Nested records inside the partial AccountsController carry a party settlement request, a
 * clearing mark for one entry, and account details private to the controller.
 */
using Microsoft.AspNetCore.Mvc;
using BririVex.Domain.Accounting;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

// Accounting: Cash & Bank registers, payments/receipts (pay-type), ageing analyses.
public sealed partial class AccountsController : ControllerBase
{
    /// <summary>
    /// Holds both an AutoAllocate flag and an explicit Allocations list against bills.
    /// </summary>
    public sealed record SettlementDto(
        DateOnly Date, Guid PartyId, decimal Amount, decimal Discount, string PayMode,
        Guid? AccountId, string? InstrumentNo, DateOnly? InstrumentDate,
        bool AutoAllocate, List<BillAllocationRequest> Allocations,
        string? Reference, string? Narration, string? Remarks);

    public sealed record ClearDto(Guid EntryId, DateOnly? ClearedOn);

    /// <summary>One line of the bank reconciliation list; BeforePeriod marks a line dated before From.</summary>
    public sealed record ClearRow(Guid EntryId, bool BeforePeriod, DateOnly Date, decimal Debit, decimal Credit,
        string? InstrumentNo, DateOnly? InstrumentDate, DateOnly? ClearedOn);

    /// <summary>
    /// With no access modifier, this nested record is private to AccountsController. Group is the
    /// name of the account's group; tax and discount ledgers are told by their System role.
    /// </summary>
    sealed record AccInfo(string Name, bool IsBankOrCash, SystemAccount System, string Group)
    {
        public bool IsTax => TaxOrDiscount.Contains(System) && !IsDiscount;
        public bool IsDiscount => System is SystemAccount.DiscountAllowed or SystemAccount.DiscountReceived;
    }
}
