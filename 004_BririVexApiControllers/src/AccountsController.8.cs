/*
 * Serves a GET list of customer or supplier parties, each with a ledger balance and a total of
 * unsettled bills. It loads the matching parties first. Their ledger ids then drive the queries
 * for posted voucher movements and opening balances, while open bills are summed per party on
 * their own. All three results are joined in memory into one row per party.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Infrastructure.Persistence;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;

namespace BririVex.Api.Controllers;

/// <summary>
/// Party-account list for the autocomplete search:
/// id, name, type(name), cell, creditLimit, LedgerId, balance & outstanding;
/// pendingOnly keeps only parties with an outstanding amount.
/// </summary>
public sealed partial class AccountsController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] Guid? id, [FromQuery] string? type, [FromQuery] bool pendingOnly)
    {
        // A missing type or any value other than "Supplier" (any casing) selects customers.
        var customers = !type?.Equals("Supplier", StringComparison.OrdinalIgnoreCase) ?? true;
        var want = customers ? Domain.Parties.PartyType.Customer : Domain.Parties.PartyType.Supplier;
        // When an id is given, that party is returned even if inactive; parties of type Both
        // appear in both lists.
        var parties = await db.Parties.AsNoTracking()
            .Where(p => (id == null ? p.IsActive : p.Id == id) && (p.Type == want || p.Type == Domain.Parties.PartyType.Both))
            .OrderBy(p => p.Name)
            .ToListAsync();

        // Unsettled bills per party; balances per LedgerId.
        var due = (await db.OpenBills.AsNoTracking()
                .Where(b => b.IsReceivable == customers && (id == null || b.PartyId == id))
                .Select(b => new { b.PartyId, b.Amount, b.Settled })
                .ToListAsync())
            .GroupBy(b => b.PartyId)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Amount - b.Settled));
        var ledgerIds = parties.Select(p => p.LedgerId).ToList();
        // Only entries on posted vouchers count; each ledger's movement is debit minus credit,
        // summed after the rows are loaded.
        var movs = (await db.VoucherEntries.AsNoTracking()
                .Join(db.Vouchers.AsNoTracking(), e => e.VoucherId, v => v.Id, (e, v) => new { e, v })
                .Where(x => ledgerIds.Contains(x.e.AccountId) && x.v.Status == DocumentStatus.Posted)
                .Select(x => new { x.e.AccountId, x.e.Debit, x.e.Credit })
                .ToListAsync())
            .GroupBy(x => x.AccountId)
            .ToDictionary(g => g.Key, g => g.Sum(e => e.Debit - e.Credit));
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => ledgerIds.Contains(a.Id))
            .Select(a => new { a.Id, a.OpeningBalance })
            .ToListAsync();
        var op = accounts.ToDictionary(a => a.Id, a => a.OpeningBalance);

        var rows = parties.Select(p =>
        {
            // Supplier balances are negated so a credit balance shows as positive: opening 100,
            // debits 50 and credits 200 give -50, shown as 50. A ledger with no entries or no
            // account row adds 0.
            var balance = (customers ? 1 : -1) * (movs.GetValueOrDefault(p.LedgerId) + op.GetValueOrDefault(p.LedgerId));
            return new
            {
                id = p.Id, name = p.Name,
                type = p.Type == Domain.Parties.PartyType.Customer ? "Customer" : p.Type == Domain.Parties.PartyType.Supplier ? "Supplier" : "Both",
                cell = p.Phone ?? "", creditLimit = p.CreditLimit,
                LedgerId = p.LedgerId,
                balance,
                outstanding = due.GetValueOrDefault(p.Id)
            };
        });
        // The filter uses unsettled bills, not balance; a negative outstanding amount is kept
        // because only zero is dropped.
        if (pendingOnly) rows = rows.Where(r => r.outstanding != 0);
        return Ok(rows);
    }
}
