/*
 * Builds a bank or cash ledger's statement from one in-memory set: every posted line of the ledger
 * dated up to To. Lines before From feed only the opening balance and the uncleared totals.
 * In-range lines also get a counter-ledger name from their vouchers' other entries. Clearing is
 * judged against To, so a line cleared after To counts as uncleared.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Api.Security;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class AccountsController : ControllerBase
{
    /// <summary>A bank ledger's statement (bank book): its journal lines over a date
    /// range, the book balances (opening + every journal up to the range end), the
    /// balance cleared at the bank by the range end, and the uncleared deposits and
    /// withdrawals. Read-only.</summary>
    [HttpGet("{accountId:guid}/statement")]
    [Permission("accounts.bank-reco", PermissionAction.View)]
    public async Task<IActionResult> Statement(
        Guid accountId, DateOnly from, DateOnly to, string? status = null /* cleared|uncleared */)
    {
        var acct = await _db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId);
        if (acct is null || !acct.IsBankOrCash) return BadRequest(new { error = "Choose a bank ledger." });
        if (to < from) return BadRequest(new { error = "To date is before From date." });

        // The query starts at the ledger's first line rather than at From, because the earlier
        // lines are needed for the opening balance and the uncleared totals.
        var rows = await (from e in _db.VoucherEntries.AsNoTracking()
                          join v in _db.Vouchers.AsNoTracking() on e.VoucherId equals v.Id
                          where e.AccountId == accountId && v.Status == DocumentStatus.Posted && v.Date <= to
                          select new
                          {
                              e.Id, e.VoucherId, v.Date, v.Number, v.Type, v.Narration,
                              e.Debit, e.Credit, e.PaymentMode, e.InstrumentNo, e.InstrumentDate, e.ClearedOn,
                          }).ToListAsync();
        // Only in-range vouchers need a particular. Distinct stops a voucher with several lines on
        // this ledger from repeating in the Contains list.
        var voucherIds = rows.Where(x => x.Date >= from && x.Date <= to)
            .Select(x => x.VoucherId).Distinct().ToList();
        var contra = await _db.VoucherEntries.AsNoTracking()
            .Where(e => voucherIds.Contains(e.VoucherId) && e.AccountId != accountId)
            .Select(e => new { e.VoucherId, e.AccountId }).ToListAsync();
        var names = await AccountInfoAsync();
        // If a voucher has several other ledgers, only the first one returned names the
        // particular. An id missing from the lookup shows a dash.
        var particulars = contra.GroupBy(o => o.VoucherId)
            .ToDictionary(g => g.Key, g => names.TryGetValue(g.First().AccountId, out var ai) ? ai.Name : "—");

        // Example: an opening balance of 1000, a 200 deposit before From and a 50 payment in the
        // range give a bookOpening of 1200 and a bookClosing of 1150.
        var bookOpening = acct.OpeningBalance + rows.Where(x => x.Date < from).Sum(x => x.Debit - x.Credit);
        var bookClosing = acct.OpeningBalance + rows.Sum(x => x.Debit - x.Credit);   // book balance up to To
        // Counts lines by clearing date, not voucher date. If the 200 deposit cleared by To and
        // the 50 payment cleared after To, bankClosing is 1200.
        var bankClosing = acct.OpeningBalance
            + rows.Where(x => x.ClearedOn != null && x.ClearedOn <= to).Sum(x => x.Debit - x.Credit);
        // A null or unknown status lists every in-range line. Ordinal comparison of Number keeps
        // the order within a day independent of culture.
        var lines = rows.Where(x => x.Date >= from && x.Date <= to && status switch
            {
                "cleared" => x.ClearedOn != null && x.ClearedOn <= to,
                "uncleared" => x.ClearedOn == null || x.ClearedOn > to,
                _ => true,
            })
            .OrderBy(x => x.Date).ThenBy(x => x.Number, StringComparer.Ordinal)
            .Select(x => new
            {
                id = x.Id, voucherId = x.VoucherId, date = x.Date, number = x.Number,
                type = x.Type.ToString(), narration = x.Narration,
                particular = particulars.TryGetValue(x.VoucherId, out var p) ? p : "—",
                debit = x.Debit, credit = x.Credit, paymentMode = x.PaymentMode,
                instrumentNo = x.InstrumentNo, instrumentDate = x.InstrumentDate,
                clearedOn = x.ClearedOn,
            }).ToList();
        // The uncleared totals ignore the status filter and cover lines dated before From.
        return Ok(new
        {
            account = new { acct.Id, acct.Name },
            from, to, bookOpening, bookClosing, bankClosing,
            unclearedDeposits = rows.Where(x => x.ClearedOn == null || x.ClearedOn > to).Sum(x => x.Debit),
            unclearedWithdrawals = rows.Where(x => x.ClearedOn == null || x.ClearedOn > to).Sum(x => x.Credit),
            rows = lines,
        });
    }
}
