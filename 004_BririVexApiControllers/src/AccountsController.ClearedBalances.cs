/*
 * Builds a clearance report from party entries (the ledgers of debtors and creditors) in posted
 * vouchers that also touch a bank or cash account. One query loads those party entries with the
 * payment details of the voucher's bank or cash line. A second query collects the bank or cash
 * account names of the same vouchers as their particulars. All the figures are then worked out
 * in memory from the loaded rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;

namespace BririVex.Api.Controllers;

public sealed partial class AccountsController
{
    /// <summary>
    /// Gets the party (debtor and creditor) entries of posted bank and cash vouchers for the
    /// clearance report: the balance of entries dated before the start date and cleared by the
    /// end date, the entries matching the requested clearance state, and the deposit and
    /// withdrawal totals still uncleared at the end date.
    /// </summary>
    /// <param name="from">The start of the range (inclusive).</param>
    /// <param name="to">The end of the range (inclusive).</param>
    /// <param name="status">The clearance state: uncleared, cleared or both.</param>
    /// <returns>The opening balance, the matching entries and the uncleared totals.</returns>
    [HttpGet("clearedbalances")]
    public async Task<IActionResult> GetClearedBalances(DateOnly from, DateOnly to, string status = "all")
    {
        // The account id keys the names; particulars use only the Name of each entry.
        Dictionary<Guid, AccInfo> names = await AccountInfoAsync();
        // A party's ledger stands for a debtor or creditor account; bank and cash ledgers carry the flag.
        var partyLedgers = _db.Parties.Select(p => p.LedgerId);
        var bankLedgers = _db.Accounts.Where(a => a.IsBankOrCash).Select(a => a.Id);
        // Returns one row per qualifying party entry dated up to the end date, so a voucher with two
        // such entries gives two rows that share the same payment fields, those of its first bank or
        // cash line.
        var vouchers = await (

            from v in _db.Vouchers
            where v.Status == DocumentStatus.Posted && v.Date <= to
                  && v.Entries.Any(c => bankLedgers.Contains(c.AccountId))
                  && v.Entries.Any(c => partyLedgers.Contains(c.AccountId))
            from e in v.Entries
            where partyLedgers.Contains(e.AccountId)
            let link = v.Entries.FirstOrDefault(c => bankLedgers.Contains(c.AccountId))
            select new
            {
                Id = e.Id,
                VoucherId = v.Id,
                Date = v.Date,
                Number = v.Number,
                Type = v.Type,
                Narration = v.Narration,
                Debit = e.Debit,
                Credit = e.Credit,
                PaymentMode = link!.PaymentMode,
                InstrumentNo = link.InstrumentNo,
                InstrumentDate = link.InstrumentDate,
                ClearedOn = link.ClearedOn
            }).ToListAsync();

        // Uses the same voucher filter as the entry query but keeps the bank and cash entries. For
        // each voucher it joins up to three distinct known account names, so Bank A, Bank A, Cash
        // gives "Bank A, Cash".
        Dictionary<Guid, string> particulars = (await (
            from v in _db.Vouchers
            where v.Status == DocumentStatus.Posted
                  && v.Entries.Any(c => bankLedgers.Contains(c.AccountId))
                  && v.Entries.Any(c => partyLedgers.Contains(c.AccountId))
            from e in v.Entries
            where bankLedgers.Contains(e.AccountId)
            select new
            {
                VoucherId = v.Id,
                e.AccountId
            }).ToListAsync())
            .GroupBy(o => o.VoucherId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g
                .Select(o => names.GetValueOrDefault(o.AccountId)?.Name)
                .Where(n => n != null).Distinct().Take(3)));

        // Makes the status match case-insensitive, so "Cleared" selects the cleared branch.
        status = status.ToLower();
        // Entries dated before the start and cleared by the end date add Debit minus Credit. For
        // example, debits of 500 and credits of 200 give 300.
        decimal opening = vouchers.Where(x => x.Date < from).Where(x => x.ClearedOn.HasValue && x.ClearedOn.Value <= to)
            .Sum(x => x.Debit - x.Credit);
        // "uncleared" ignores the start date and keeps rows not cleared by the end date. "cleared"
        // keeps rows from the start date cleared by the end date. Any other value keeps all rows
        // from the start date.
        var entries = vouchers.Where(x => status switch
        {
            "uncleared" => x.ClearedOn == null || x.ClearedOn > to,
            "cleared" => x.Date >= from && x.ClearedOn <= to,
            _ => x.Date >= from
        }).Select(x => new
        {
            entryId = x.Id,
            x.VoucherId,
            x.Date,
            x.Number,
            type = x.Type.ToString(),
            particulars = particulars.GetValueOrDefault(x.VoucherId) ?? x.Narration,
            narration = x.Narration,
            deposit = x.Debit,
            withdrawal = x.Credit,
            payMode = x.PaymentMode,
            x.InstrumentNo,
            x.InstrumentDate,
            x.ClearedOn
        }).ToList();
        // Counts every loaded row not cleared by the end date, whatever its voucher date, and sums
        // its debits as deposits.
        decimal unclearedDeposits = vouchers.Where(x => x.ClearedOn == null || x.ClearedOn > to).Sum(x => x.Debit);
        // Uses the same uncleared rule as the deposits and sums credits as withdrawals.
        decimal unclearedWithdrawals = vouchers.Where(x => x.ClearedOn == null || x.ClearedOn > to).Sum(x => x.Credit);
        return Ok(new { opening, entries, unclearedDeposits, unclearedWithdrawals });
    }
}
