/*
 * Declares immutable records for settlement and journal requests and for an open-bill row; they
 * carry data only.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Common;
using System;
using System.Collections.Generic;

namespace BririVex.Infrastructure.Services
{
    /// <summary>
    /// Only the first four values are required; Discount defaults to zero, AutoAllocate to true,
    /// and the other optional values to null.
    /// </summary>
    public sealed record PartySettlementRequest(DateOnly Date, Guid PartyId, decimal Amount, MoneyLeg Money,
        decimal Discount = 0m, bool AutoAllocate = true, IReadOnlyList<BillAllocationRequest>? Allocations = null,
        string? Reference = null, string? Narration = null, string? Remarks = null);

    public sealed record JournalRequest(DateOnly Date, IReadOnlyList<VoucherLine> Lines,
        string? Reference = null, string? Narration = null);

    /// <summary>
    /// DueDate and DocumentId are nullable, so a row may lack either.
    /// </summary>
    public sealed record OpenBillView(Guid Id, string BillNo, DateOnly BillDate, DateOnly? DueDate,
        bool IsReceivable, decimal Amount, decimal Settled, decimal Balance, int Days, Guid? DocumentId);
}
