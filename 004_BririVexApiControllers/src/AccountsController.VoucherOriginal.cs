/*
 * Returns one voucher as a read-only response for a settlement screen, but only after checking
 * View rights on the voucher's type. The voucher and its entries are loaded untracked. The entries
 * returned by Originals are ordered, then given account names and groups from AccountInfoAsync.
 * Category and party names are added, along with the bill allocations linked to the voucher.
 * Payment details come from the first ordered entry on a bank or cash account.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

public sealed partial class AccountsController : ControllerBase
{
    // ------------------------------------------------------------------
    // Original-voucher lookup for a settlement (Payment/Receipt screen).
    // ------------------------------------------------------------------
    /// <summary>
    /// Everything a settlement screen needs to label an allocated bill:
    /// resolvable names for account/party/bill, the voucher's header and
    /// lines, and the bills it allocates. Requires View on the voucher's type.
    /// </summary>
    [HttpGet("voucher/{id:guid}/original")]
    public async Task<IActionResult> VoucherOriginal(Guid id)
    {
        var v = await _db.Vouchers.AsNoTracking()
            .Include(x => x.Entries)
            .FirstOrDefaultAsync(x => x.Id == id);
        // An unknown id gives 404 before any permission check runs.
        if (v is null) return NotFound();

        var allowed = await AllowedFor(v.Type, PermissionAction.View);
        // Refusal is a 403 with a readable error body rather than an empty Forbid.
        if (!allowed) return StatusCode(403, new { error = "You do not have rights to view this voucher." });

        var names = await AccountInfoAsync();
        // Debit lines come first, then credit lines, each side in posting order.
        var entries = Originals(v)
            .OrderBy(e => e.Debit > 0 ? 0 : 1)
            .ToList();

        // Bill-reference allocations against open bills.
        var allocations = await _db.BillAllocations.IgnoreQueryFilters().AsNoTracking()
            .Join(_db.OpenBills.AsNoTracking(), a => a.OpenBillId, b => b.Id, (a, b) => new { a, b })
            .Where(x => x.a.VoucherId == id)
            .Select(x => new { OpenBillId = x.a.OpenBillId, BillNo = x.b.BillNo, BillDate = x.b.BillDate, Amount = x.a.Amount, IsDeleted = x.a.IsDeleted })
            .ToListAsync();

        string? category = null;
        // A missing lookup or party row leaves the name null rather than failing.
        if (v.CategoryId is { } c)
            category = await _db.Lookups.Where(l => l.Id == c).Select(l => l.Name).FirstOrDefaultAsync();
        string? partyName = null;
        if (v.PartyId is { } p0)
            partyName = await _db.Parties.Where(x => x.Id == p0).Select(x => x.Name).FirstOrDefaultAsync();

        // The money leg is the first bank or cash entry; if none exists, the four payment fields
        // are null.
        var first = entries.FirstOrDefault(e => e.AccountId != Guid.Empty && names.TryGetValue(e.AccountId, out var m) && m.IsBankOrCash);

        // Amount is the sum of debits only, unknown accounts get empty name and group, and
        // allocations fetched past query filters are dropped here when IsDeleted.
        return Ok(new
        {
            v.Id,
            v.Number,
            v.Date,
            type = v.Type.ToString(),
            status = v.Status.ToString(),
            v.Narration,
            v.Reference,
            v.Remarks,
            v.CancelReason,
            v.CategoryId,
            categoryName = category,
            v.PartyId,
            partyName,
            amount = entries.Sum(e => e.Debit),
            payMode = first?.PaymentMode,
            moneyAccountId = first?.AccountId,
            instrumentNo = first?.InstrumentNo,
            instrumentDate = first?.InstrumentDate,
            entries = entries.Select(e => new
            {
                id = e.Id,
                accountId = e.AccountId, accName = names.TryGetValue(e.AccountId, out var a) ? a.Name : "",
                accGroup = names.TryGetValue(e.AccountId, out var a2) ? a2.Group : "",
                debit = e.Debit, credit = e.Credit,
                memo = e.Narration, instrumentDate = e.InstrumentDate
            }),
            allocations = allocations.Where(a => !a.IsDeleted).Select(a => new { openBillId = a.OpenBillId, a.BillNo, a.BillDate, a.Amount })
        });
    }
}
