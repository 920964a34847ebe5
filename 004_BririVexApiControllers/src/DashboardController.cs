/*
 * Builds the back-office dashboard figures for the caller's branch from issued sale documents,
 * open bills, items, stock balances, tenders and sale lines. Summary returns the headline tiles,
 * and Insights returns chart and list panels. Every query is a read without change tracking, and
 * all grouping, summing and ranking happens in memory once rows are loaded. "Today" and "this
 * month" come from the server's local clock.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// Read-only aggregates powering the admin Dashboard for the current
/// branch. These endpoints only SUM stored totals.
/// None of them lock anything; pure reads for KPI tiles.
/// </summary>
[ApiController, Authorize, Route("api/dashboard")]
public sealed class DashboardController : ControllerBase
{
    private readonly BririVexDbContext _db;
    private readonly IRequestContext _ctx;
    public DashboardController(BririVexDbContext db, IRequestContext ctx) { _db = db; _ctx = ctx; }

    /// <summary>KPI tiles: today's and this month's ISSUED sales + bill counts,
    /// outstanding receivables/payables and low-stock count.</summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary()
    {
        // The request must carry a branch: a null BranchId makes Value throw
        // InvalidOperationException before any query runs.
        var branch = _ctx.BranchId!.Value;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var issued = await _db.SalesDocuments.AsNoTracking()
            .Where(s => s.BranchId == branch && s.Date == today && s.Status == DocumentStatus.Posted && s.Kind == SalesKind.Sales)
            .Select(s => s.NetAmount)
            .ToListAsync();

        // Outstanding udhaar = customer receivables + supplier payables of this branch.
        // Computed from OpenBill directly; only positive dues are counted.
        var bills = await _db.OpenBills.AsNoTracking().Where(b => b.BranchId == branch)
            .Select(b => new { b.IsReceivable, Due = b.Amount - b.Settled })
            .ToListAsync();

        // Low stock = active items with a minimum set whose balance is below it.
        var items = await _db.Items.AsNoTracking().Where(i => i.IsActive)
            .Select(i => new { i.Id, i.MinStock }).ToListAsync();
        // The minimum is tested in memory, so an active item whose MinStock is zero or less never
        // counts as low.
        var minItems = items.Where(i => i.MinStock > 0).ToList();
        var minIds = minItems.Select(i => i.Id).ToList();
        // Only balance rows for this branch and the items with a minimum are loaded, keyed by item
        // id.
        var stock = await _db.StockBalances.AsNoTracking()
            .Where(x => x.BranchId == branch && minIds.Contains(x.ItemId))
            .ToDictionaryAsync(x => x.ItemId, x => x.Qty);
        // An item with no balance row reads as the default quantity of zero. For example, MinStock
        // 5 with no row counts as low, but a balance of exactly 5 does not, because the test is
        // strictly below.
        var lowStock = minItems.Count(i => stock.GetValueOrDefault(i.Id) < i.MinStock);

        // This is the first day of the current month, so the month query picks up issued sales
        // dated from that day on.
        var month = new DateOnly(today.Year, today.Month, 1);
        var monthNet = await _db.SalesDocuments.AsNoTracking()
            .Where(s => s.BranchId == branch && s.Date >= month && s.Status == DocumentStatus.Posted && s.Kind == SalesKind.Sales)
            .Select(s => s.NetAmount)
            .ToListAsync();

        // Only positive dues are summed. A bill of 100 with 120 settled has a due of -20, so it
        // lowers neither outstanding nor payable.
        return Ok(new
        {
            todayInvoices = issued.Count,
            todaySales = issued.Sum(),
            monthSales = monthNet.Sum(),
            monthInvoices = monthNet.Count,
            outstanding = bills.Where(b => b.IsReceivable && b.Due > 0).Sum(b => b.Due),
            payable = bills.Where(b => !b.IsReceivable && b.Due > 0).Sum(b => b.Due),
            minimumStock = lowStock,
            serverTime = DateTime.Now,
        });
    }

    /// <summary>Insight panels: last-30-day sales trend, today's hourly split,
    /// this month's tender mix (change subtracted from cash), top items + group mix
    /// by Category, low-stock board, recent sales and this month against the
    /// same span of last month — all from ISSUED sale documents.</summary>
    [HttpGet("insights")]
    public async Task<IActionResult> Insights()
    {
        var branch = _ctx.BranchId!.Value;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var monthStart = new DateOnly(today.Year, today.Month, 1);

        // Both the 30-day trend and the comparison with last month read from one load, so it must
        // start at whichever is earlier: the start of the trend or the first day of last month. On
        // 1 March after a 28-day February, the trend starts on 31 January, which is before 1
        // February.
        var prevStart = monthStart.AddMonths(-1);
        var trendStart = today.AddDays(-29);
        var from = trendStart < prevStart ? trendStart : prevStart;

        // This query is not run here. It is the shared base for the docs, monthDocs and recent
        // queries.
        var issued = _db.SalesDocuments.AsNoTracking()
            .Where(s => s.BranchId == branch && s.Status == DocumentStatus.Posted && s.Kind == SalesKind.Sales);
        // One round trip loads every issued sale from the earliest needed date through today. The
        // trend, hourly, month and previous-span figures are all cut from this list.
        var docs = await issued.Where(s => s.Date >= from && s.Date <= today)
            .Select(s => new { s.Id, s.Date, s.BilledAtUtc, s.NetAmount, s.Profit }).ToListAsync();

        // 30-day trend
        var trend = Enumerable.Range(0, 30).Select(i => trendStart.AddDays(i))
            .Select(d => { var b = docs.Where(x => x.Date == d).ToList(); return new { date = d, net = b.Sum(x => x.NetAmount), bills = b.Count }; }).ToList();
        // The trend above lists all 30 days, so a day with no bills shows a net of zero and zero
        // bills.
        var todayDocs = docs.Where(x => x.Date == today).ToList();
        // Bills are chosen by their Date, then placed in a bucket by BilledAtUtc, which is marked
        // as UTC and turned into the server's local hour. All 24 hours appear, even ones with no
        // sales.
        var hours = Enumerable.Range(0, 24)
            .Select(h => { var b = todayDocs.Where(x => DateTime.SpecifyKind(x.BilledAtUtc, DateTimeKind.Utc).ToLocalTime().Hour == h).ToList(); return new { hour = h, net = b.Sum(x => x.NetAmount), bills = b.Count }; }).ToList();
        var monthDocs = issued.Where(s => s.Date >= monthStart && s.Date <= today);

        // This month's bills
        var monthBills = docs.Where(x => x.Date >= monthStart).ToList();
        // Same span of last month, for comparison.
        var prevEnd = prevStart.AddDays(Math.Min(today.Day, DateTime.DaysInMonth(prevStart.Year, prevStart.Month)) - 1);
        // The previous span runs from the first day of last month to the same day number, capped
        // at the length of that month. On 31 March it ends on 28 February; on 10 March it ends on
        // 10 February.
        var prevBills = docs.Where(x => x.Date >= prevStart && x.Date <= prevEnd).ToList();

        // Tender mix: sum tenders per type, subtract change (cash only).
        var change = await monthDocs.Select(d => d.ChangeReturned).ToListAsync();
        // This is all change returned this month, and all of it is taken off the Cash group.
        var changeReturned = change.Sum();
        var tenders = await _db.Tenders.AsNoTracking()
            .Where(t => monthDocs.Any(d => d.Id == t.DocumentId))
            .Select(t => new { t.Type, t.Amount }).ToListAsync();
        // For example, 1000 tendered in cash with 150 change returned gives 850. Groups that net
        // to exactly zero are dropped. If there are no Cash tenders, the change is subtracted
        // nowhere.
        var tenderTotals = tenders.GroupBy(t => t.Type)
            .Select(g => new { type = g.Key.ToString(), amount = g.Sum(t => t.Amount) - (g.Key == TenderType.Cash ? changeReturned : 0) })
            .Where(t => t.amount != 0);
        var byTender = tenderTotals.OrderByDescending(t => t.amount).ToList();

        // This month's top 6 items — grouped after fetch
        var lines = await _db.SalesLines.AsNoTracking().Where(l => monthDocs.Any(d => d.Id == l.DocumentId))
            .Select(l => new { l.ItemId, l.ItemName, l.Qty, l.NetAmount }).ToListAsync();
        // Lines are grouped by item id, and the name is taken from whichever line comes first in
        // the group. Groups are ranked by net amount, highest first.
        var items = lines.GroupBy(l => l.ItemId).Select(g => new { g.Key, name = g.First().ItemName, qty = g.Sum(l => l.Qty), net = g.Sum(l => l.NetAmount) })
            .OrderByDescending(x => x.net).ToList();
        var topItems6 = items.Take(6).Select(x => new { name = x.name, qty = x.qty, net = x.net }).ToList();
        var itemIds = items.Select(x => x.Key).ToList();
        // Categories are looked up for every sold item, not just the top six, so the category mix
        // covers all of this month's sales.
        var itemCat = await _db.Items.AsNoTracking().Where(i => itemIds.Contains(i.Id))
            .Select(i => new { i.Id, i.CategoryId })
            .ToDictionaryAsync(i => i.Id, i => i.CategoryId);
        var catNames = await _db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        var itemMixFull = items.GroupBy(x =>
        {
            // GetValueOrDefault yields null for an item id that has no entry.
            var id = itemCat.GetValueOrDefault(x.Key);
            // A missing item, a null category or a category id with no name all fall into
            // "Ungrouped".
            return id.HasValue && catNames.TryGetValue(id.Value, out var n) ? n : "Ungrouped";
        })
          .Select(g => new { name = g.Key, net = g.Sum(x => x.net) })
          .OrderByDescending(x => x.net).ToList();
        var itemMix = itemMixFull.Take(5).ToList();
        // With eight groups, the five largest are kept and the other three are summed into
        // "Other". With exactly five groups, no "Other" is added.
        if (itemMixFull.Count > 5) itemMix.Add(new { name = "Other", net = itemMixFull.Skip(5).Sum(x => x.net) });

        // Low-stock board (from balances directly, so sold-out items show).
        var itemsRaw = (await _db.Items.AsNoTracking().Where(i => i.IsActive)
            .Select(i => new { i.Id, i.Name, i.MinStock }).ToListAsync())
            .Where(i => i.MinStock > 0).ToList();
        var minIds = itemsRaw.Select(i => i.Id).ToList();

        var stock = await _db.StockBalances.AsNoTracking()
            .Where(x => x.BranchId == branch && minIds.Contains(x.ItemId))
            .ToDictionaryAsync(x => x.ItemId, x => x.Qty);

        // An item with no balance row counts as zero. The list is ordered by quantity relative to
        // the minimum, then by name, and only six are kept.
        var lowStock = itemsRaw
            .Select(i => new { i.Id, name = i.Name, qty = stock.GetValueOrDefault(i.Id), min = i.MinStock })
            .Where(x => x.qty < x.min)
            .OrderBy(x => x.min == 0 ? 1 : x.qty / x.min)
            .ThenBy(x => x.name)
            .Take(6)
            .ToList();

        // These are the six most recently billed issued sales of the branch, from any date.
        var recent = await issued.OrderByDescending(s => s.BilledAtUtc).Take(6)
            .Select(s => new { s.Id, s.Number, s.CustomerName, s.NetAmount, s.BilledAtUtc, s.TotalItems })
            .ToListAsync();

        // The billing time is marked as UTC so that the serialized value carries the UTC marker
        // for the client to convert.
        return Ok(new
        {
            daily = trend,
            hourly = hours,
            tenders = byTender,
            topItems = topItems6,
            groups = itemMix,
            lowStock = lowStock.Select(x => new { x.name, x.qty, x.min }),
            recent = recent.Select(r => new
            {
                id = r.Id,
                number = r.Number,
                customer = r.CustomerName,
                net = r.NetAmount,
                items = r.TotalItems,
                at = DateTime.SpecifyKind(r.BilledAtUtc, DateTimeKind.Utc),
            }),
            month = new
            {
                net = monthBills.Sum(x => x.NetAmount),
                profit = monthBills.Sum(x => x.Profit),
                bills = monthBills.Count,
                prevNet = prevBills.Sum(x => x.NetAmount),
                prevBills = prevBills.Count,
            },
        });
    }
}
