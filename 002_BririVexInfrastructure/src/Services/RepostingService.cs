/*
 * Each of the three reposters follows the same steps: load the company's target rows with
 * tracking, recompute the expected value from source rows read without tracking, and record every
 * mismatch as a RepostChange. New values are assigned and saved only when apply is true, and each
 * method saves at most once. The methods are independent and can run in any order on the shared
 * context. In preview mode nothing is assigned, so a later save carries none of these differences.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Repost — rebuilds denormalized / derived data from the underlying ledger rows
/// so it always matches business-truth. Each reposter recomputes the derived value
/// WITHOUT using it (no circular feed-back), and reports the rows it fixed; with
/// <c>apply</c> the fixes are written back, otherwise it is a read-only preview.
/// </summary>
public sealed class RepostingService
{
    private readonly BririVexDbContext _db;
    public RepostingService(BririVexDbContext db) => _db = db;

    /// <summary>
    /// Rebuilds each party's <c>LoyaltyPoints</c> = SUM(Earned) − SUM(Redeemed) over all of
    /// their loyalty_transactions rows. Parties without any rows are reset to zero.
    /// </summary>
    public async Task<RepostResult> LoyaltyAsync(Guid companyId, bool apply, CancellationToken ct = default)
    {
        // Parties are loaded with tracking so the assignments below can be saved; parties with no
        // loyalty rows still appear here.
        var parties = await _db.Parties.Where(p => p.CompanyId == companyId).ToListAsync(ct);

        // Rows are fetched first and then grouped in memory; per party, rows (Earned 100, Redeemed
        // 0) and (20, 50) sum to 70.
        var truth = (await _db.LoyaltyTransactions.AsNoTracking()
                .Where(t => t.CompanyId == companyId)
                .Select(t => new { t.PartyId, t.Earned, t.Redeemed })
                .ToListAsync(ct))
            .GroupBy(t => t.PartyId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Earned - x.Redeemed));

        var changes = new List<RepostChange>();
        foreach (var p in parties)
        {
            // A party absent from the dictionary has no transactions, so its expected balance is
            // zero.
            var want = truth.TryGetValue(p.Id, out var t) ? t : 0m;
            if (p.LoyaltyPoints != want)
            {
                changes.Add(new RepostChange(p.Id, p.Name, p.LoyaltyPoints, want));
                if (apply) p.LoyaltyPoints = want;
            }
        }
        // SaveChangesAsync is skipped when nothing differs, even with apply set.
        if (apply && changes.Count > 0) await _db.SaveChangesAsync(ct);
        return new RepostResult("loyalty", parties.Count, changes.Count, apply, changes);
    }

    /// <summary>
    /// Re-asserts each item's <c>LandingCost</c> from its latest POSTED purchase invoice line,
    /// where "latest" is (Date DESC, then CreatedAtUtc DESC, then LineNo DESC) over lines
    /// with a non-zero landing cost, rounded to 4 decimals. Items with no such line are
    /// left untouched.
    /// </summary>
    public async Task<RepostResult> LandingCostAsync(Guid companyId, bool apply, CancellationToken ct = default)
    {
        var items = await _db.Items.Where(i => i.CompanyId == companyId).ToListAsync(ct);

        // Only lines on the company's posted invoices take part; lines on documents of any other
        // kind or status are excluded by this filter.
        var lines = await _db.PurchaseLines.AsNoTracking()
            .Join(_db.PurchaseDocuments.AsNoTracking(),
                l => l.DocumentId,
                d => d.Id,
                (l, d) => new { l, d })
            .Where(x => x.d.CompanyId == companyId
                        && x.d.Kind == BririVex.Domain.Purchasing.PurchaseKind.Bill
                        && x.d.Status == DocumentStatus.Posted)
            .Select(x => new {
                x.l.ItemId, x.d.Date, x.d.CreatedAtUtc, x.l.LineNo, x.l.LandingCost })
            .ToListAsync(ct);

        // Zero-cost lines are dropped before grouping, so an item whose lines all have zero cost
        // has no entry and is skipped below. Ties on Date go to the later CreatedAtUtc, then to
        // the higher LineNo.
        var truth = lines
            .Where(l => l.LandingCost != 0m)
            .GroupBy(l => l.ItemId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.Date)
                      .ThenByDescending(x => x.CreatedAtUtc)
                      .ThenByDescending(x => x.LineNo)
                      .First().LandingCost);

        var changes = new List<RepostChange>();
        foreach (var i in items)
        {
            if (!truth.TryGetValue(i.Id, out var want)) continue;
            // Rounding comes before the comparison, so a line cost of 12.34567 is compared as
            // 12.3457.
            want = Math.Round(want, 4);
            if (i.LandingCost != want)
            {
                changes.Add(new RepostChange(i.Id,
                    $"{i.Code} {i.Name}", i.LandingCost, want));
                if (apply) i.LandingCost = want;
            }
        }
        if (apply && changes.Count > 0) await _db.SaveChangesAsync(ct);
        return new RepostResult("landing-cost", items.Count, changes.Count, apply, changes);
    }

    /// <summary>
    /// Rebuilds each open bill's <c>Settled</c> from its live allocations, so its balance is
    /// Amount − Settled. Fully settled bills are left untouched.
    /// </summary>
    public async Task<RepostResult> OpenBillsAsync(Guid companyId, bool apply, CancellationToken ct = default)
    {
        var bills = await _db.OpenBills
            .Where(b => b.CompanyId == companyId)
            .ToListAsync(ct);

        var billIds = bills.Select(b => b.Id).ToList();

        // Allocations for every loaded bill are fetched; those of cancelled vouchers are deleted
        // and so never read.
        var paidByBill = (await _db.BillAllocations.AsNoTracking()
                .Where(a => billIds.Contains(a.OpenBillId))
                .Select(a => new { a.OpenBillId, a.Amount })
                .ToListAsync(ct))
            .GroupBy(a => a.OpenBillId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // map PartyId → label for the change rows.
        var partyMap = await _db.Parties
            .Where(p => p.CompanyId == companyId)
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(ct);

        var changes = new List<RepostChange>();
        foreach (var b in bills)
        {
            // Never re-state a settled bill.
            if (b.Amount - b.Settled == 0) continue;

            // A bill with no allocations gets paid 0, so its expected balance equals its Amount.
            var paid = paidByBill.GetValueOrDefault(b.Id);
            var balance = b.Amount - paid;
            // Settled must already match for the bill to be skipped; with Amount 100 and
            // allocations of 30, the expected values are Settled 30 and balance 70.
            if (b.Settled == paid) continue;

            // When the party is not among this company's parties, the first 8 characters of its id
            // are used instead.
            var partyLabel = partyMap.FirstOrDefault(p => p.Id == b.PartyId)?.Name
                ?? b.PartyId.ToString()[..8];
            var label = $"{b.BillNo} · {partyLabel}";
            // The change row reports the old and new balance; Settled is what is written when
            // apply is set.
            changes.Add(new RepostChange(b.Id, label, b.Amount - b.Settled, balance));

            if (apply)
                b.Settled = paid;
        }
        if (apply && changes.Count > 0) await _db.SaveChangesAsync(ct);
        return new RepostResult("open-bills", bills.Count, changes.Count, apply, changes);
    }
}
