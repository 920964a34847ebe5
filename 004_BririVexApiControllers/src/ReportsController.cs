/*
 * Serves read-only report endpoints under api/reports, plus small lookup lists of ledgers, groups
 * and users that are read straight from the database. Each report action first normalises and
 * checks its date range with Period, then builds a ReportScope from the request context's company
 * and branch, and hands the work to ReportService. The Mis dashboard combines several of those
 * service calls into one response.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Accounting;
using BririVex.Domain.Inventory;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services.Reports;

namespace BririVex.Api.Controllers;

/// <summary>
/// Authorize applies to every action here, while each Permission attribute adds its own check.
/// Users has no Permission attribute, so only the class-level Authorize applies to it.
/// </summary>
[ApiController, Authorize, Route("api/reports")]
public sealed class ReportsController(BririVexDbContext db, IRequestContext ctx, ReportService reports) : ControllerBase
{
    /// <summary>
    /// The nullable company and branch ids are read with Value, which throws when the request
    /// context lacks either one. The allBranches flag is passed through unchanged.
    /// </summary>
    private ReportScope Scope(bool allBranches) => new(ctx.CompanyId!.Value, ctx.BranchId!.Value, allBranches);
    /// <summary>
    /// Uses the server's local clock, so "today" follows the server's time zone, not the caller's.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Defaults missing dates to today and validates the range.</summary>
    private bool Period(DateOnly? from, DateOnly? to, out DateOnly f, out DateOnly t, out IActionResult? error)
    {
        // A missing end date becomes today. A missing start date then copies the end date, so
        // sending only to=X yields a one-day period on X, and sending neither yields today alone.
        t = to ?? Today;
        f = from ?? t;
        error = null;
        // Whenever false is returned, error holds a ready 400 response, which is why callers can
        // return bad! safely.
        if (f > t) { error = BadRequest(new { error = "'From' date must be on or before 'To' date." }); return false; }
        // Compares calendar day numbers. Ten years of 365 days is 3650, so 3700 leaves a small
        // margin, and a span of exactly 3700 days still passes.
        if (t.DayNumber - f.DayNumber > 3700) { error = BadRequest(new { error = "Choose a period of at most 10 years." }); return false; }
        return true;
    }

    [HttpGet("accounts"), Permission("reports.ledger", PermissionAction.View)]
    public async Task<IActionResult> Accounts()
    {
        var groups = await db.AccountGroups.AsNoTracking().ToDictionaryAsync(g => g.Id, g => g.Name);
        var parties = await db.Parties.AsNoTracking()
            .Select(p => new { p.LedgerId, p.Id, p.Mobile, p.Type })
            .ToListAsync();
        // Several parties may point at the same ledger. Grouping keeps only the first of them, in
        // the unordered sequence the query returns, so ToDictionary cannot throw on a duplicate
        // key.
        var byLedger = parties.GroupBy(p => p.LedgerId).ToDictionary(g => g.Key, g => g.First());
        var rows = await db.Accounts.AsNoTracking().OrderBy(a => a.Name).ToListAsync();
        return Ok(rows.Select(a =>
        {
            // Ledgers with no party still appear in the result, with null party id, mobile and
            // party type.
            byLedger.TryGetValue(a.Id, out var party);
            return new
            {
                a.Id, a.Name, a.Code, groupId = a.GroupId, group = groups.GetValueOrDefault(a.GroupId, ""), a.IsBankOrCash,
                isCash = a.System == SystemAccount.Cash, a.IsActive,
                partyId = party?.Id, mobile = party?.Mobile, partyType = party?.Type.ToString(),
            };
        }));
    }

    [HttpGet("groups"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> Groups()
    {
        // Nature is sent as its enum name, not its numeric value.
        var rows = await db.AccountGroups.AsNoTracking().OrderBy(g => g.Name)
            .Select(g => new { g.Id, g.Name, g.ParentId, nature = g.Nature.ToString() }).ToListAsync();
        return Ok(rows);
    }

    [HttpGet("users")]
    public async Task<IActionResult> Users()
    {
        var users = await db.Users.AsNoTracking().OrderBy(u => u.UserName)
            .Select(u => new { u.Id, u.UserName, u.FullName }).ToListAsync();
        return Ok(users);
    }

    /// <summary>Statement of account for one ledger, chosen directly or through its party.</summary>
    [HttpGet("ledger"), Permission("reports.ledger", PermissionAction.View)]
    public async Task<IActionResult> Ledger(Guid? accountId, Guid? partyId, DateOnly? from, DateOnly? to, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // An explicit accountId wins; partyId is looked up only when no account was given.
        if (accountId is null && partyId is not null)
        {
            var pid = partyId.Value;
            // An unknown party id leaves accountId null, which the next check turns into a 400
            // response.
            accountId = await db.Parties.AsNoTracking().Where(p => p.Id == pid).Select(p => (Guid?)p.LedgerId).FirstOrDefaultAsync(ct);
        }
        // Rejects both a missing id and an id that matches no account, so the service only
        // receives an existing ledger.
        if (accountId is not Guid id || !await db.Accounts.AnyAsync(a => a.Id == id, ct))
            return BadRequest(new { error = "Choose a ledger." });
        var data = await reports.LedgerAsync(Scope(allBranches), [id], f, t, null, ct);
        return Ok(data);
    }

    [HttpGet("trial-balance"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> TrialBalance(DateOnly? from, DateOnly? to, bool ledgers = true, bool hideZero = true, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // Trial balance is the same group-balance call with a null group id, so it covers every
        // group instead of one.
        return Ok(await reports.GroupBalancesAsync(Scope(allBranches), f, t, null, ledgers, hideZero, ct));
    }

    /// <summary>Group Balance &amp; Movement — pick one group for a narrow drill-down.</summary>
    [HttpGet("group-balance"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> GroupBalance(DateOnly? from, DateOnly? to, Guid? groupId, bool ledgers = true, bool hideZero = true, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.GroupBalancesAsync(Scope(allBranches), f, t, groupId, ledgers, hideZero, ct));
    }

    [HttpGet("profit-loss"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> ProfitLoss(DateOnly? from, DateOnly? to, bool detailed = true, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.ProfitLossAsync(Scope(allBranches), f, t, detailed, ct));
    }

    [HttpGet("balance-sheet"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> BalanceSheet(DateOnly? asOn, bool detailed = true, bool allBranches = false, CancellationToken ct = default)
        => Ok(await reports.BalanceSheetAsync(Scope(allBranches), asOn ?? Today, detailed, ct));

    [HttpGet("day-book"), Permission("reports.cash-book", PermissionAction.View)]
    public async Task<IActionResult> DayBook(DateOnly? from, DateOnly? to, VoucherType? type, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.DayBookAsync(Scope(allBranches), f, t, type, ct));
    }

    [HttpGet("cash-book"), Permission("reports.cash-book", PermissionAction.View)]
    public async Task<IActionResult> CashBook(Guid? accountId, DateOnly? from, DateOnly? to, Guid? userId, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // accountId is optional. When it is given, it must name a bank-or-cash ledger, and a null
        // value goes to the service unchanged.
        if (accountId is Guid id && !await db.Accounts.AnyAsync(a => a.Id == id && a.IsBankOrCash, ct))
            return BadRequest(new { error = "Choose a cash or bank ledger." });
        return Ok(await reports.CashBookAsync(Scope(allBranches), accountId, f, t, userId, ct));
    }

    [HttpGet("business-book"), Permission("reports.cash-book", PermissionAction.View)]
    public async Task<IActionResult> BusinessBook(Guid? accountId, DateOnly? from, DateOnly? to, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.BusinessBookAsync(Scope(allBranches), accountId, f, t, ct));
    }

    [HttpGet("finance"), Permission("reports.finance", PermissionAction.View)]
    public async Task<IActionResult> Finance(DateOnly? from, DateOnly? to, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.FinanceAsync(Scope(allBranches), f, t, ct));
    }

    [HttpGet("outstanding"), Permission("reports.outstanding", PermissionAction.View)]
    public async Task<IActionResult> Outstanding(DateOnly? asOn, string side = "receivable", string view = "bill", Guid? partyId = null, bool allBranches = false, CancellationToken ct = default)
        => Ok(await reports.OutstandingAsync(Scope(allBranches), asOn ?? Today, !side.Equals("payable", StringComparison.OrdinalIgnoreCase), view.Equals("party", StringComparison.OrdinalIgnoreCase), partyId, ct));

    [HttpGet("settlement"), Permission("reports.settlement", PermissionAction.View)]
    public async Task<IActionResult> Settlement(DateOnly? from, DateOnly? to, Guid? cashierId, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.SettlementAsync(Scope(allBranches), f, t, cashierId, ct));
    }

    [HttpGet("stock-details"), Permission("reports.stock", PermissionAction.View)]
    public async Task<IActionResult> StockDetails(DateOnly? asOn, Guid? categoryId, Guid? brandId, string? q, bool batchWise = false, bool belowMin = false, bool hideZero = false, int? expiringInDays = null, bool allBranches = false, CancellationToken ct = default)
        => Ok(await reports.StockDetailsAsync(Scope(allBranches), asOn ?? Today,
            new StockFilter(categoryId, brandId, q, null), batchWise, belowMin, hideZero, expiringInDays, ct));

    [HttpGet("stock-summary"), Permission("reports.stock", PermissionAction.View)]
    public async Task<IActionResult> StockSummary(DateOnly? from, DateOnly? to, Guid? categoryId, Guid? brandId, string? q, bool hideZero = true, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.StockSummaryAsync(Scope(allBranches), f, t, new StockFilter(categoryId, brandId, q, null), hideZero, ct));
    }

    /// <summary>Stock-in book — inward stock movements.</summary>
    [HttpGet("inward"), Permission("reports.purchase", PermissionAction.View)]
    public async Task<IActionResult> Inward(DateOnly? from, DateOnly? to, MovementType? type, Guid? categoryId, string? q, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // The true flag selects inward movements and Outward passes false. Inward is gated by the
        // purchase permission and outward by the sales permission. Brand filtering is not offered
        // for either.
        return Ok(await reports.MovementsAsync(Scope(allBranches), f, t, true, type, new StockFilter(categoryId, null, q, null), ct));
    }

    /// <summary>Stock-out book — outward stock movements.</summary>
    [HttpGet("outward"), Permission("reports.sales", PermissionAction.View)]
    public async Task<IActionResult> Outward(DateOnly? from, DateOnly? to, MovementType? type, Guid? categoryId, string? q, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.MovementsAsync(Scope(allBranches), f, t, false, type, new StockFilter(categoryId, null, q, null), ct));
    }

    [HttpGet("purchase-track"), Permission("reports.batch-track", PermissionAction.View)]
    public async Task<IActionResult> PurchaseTrack(DateOnly? from, DateOnly? to, string view = "lot", string? q = null, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // The view text is forwarded as given, without checking it here.
        return Ok(await reports.PurchaseTrackAsync(Scope(allBranches), f, t, view, q, ct));
    }

    /// <summary>Sales report; <paramref name="view"/> picks the grouping.</summary>
    [HttpGet("sales"), Permission("reports.sales", PermissionAction.View)]
    public async Task<IActionResult> Sales(DateOnly? from, DateOnly? to, string view = "bill", bool returns = true, Guid? customerId = null, Guid? cashierId = null, bool allBranches = false, Guid? categoryId = null, Guid? brandId = null, string? item = null, string? payMode = null, string? status = null, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // ct comes before the filter because the service method takes its arguments in that order.
        return Ok(await reports.SalesReportAsync(Scope(allBranches), f, t, view, returns, customerId, cashierId, ct,
            new TradeFilter(categoryId, brandId, item, payMode, status)));
    }

    [HttpGet("purchase"), Permission("reports.purchase", PermissionAction.View)]
    public async Task<IActionResult> Purchase(DateOnly? from, DateOnly? to, string view = "bill", bool returns = true, Guid? supplierId = null, bool allBranches = false, Guid? categoryId = null, Guid? brandId = null, string? item = null, string? status = null, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        // Purchases have no pay-mode filter, so that slot of TradeFilter is null.
        return Ok(await reports.PurchaseReportAsync(Scope(allBranches), f, t, view, returns, supplierId, ct,
            new TradeFilter(categoryId, brandId, item, null, status)));
    }

    [HttpGet("gst"), Permission("reports.gst", PermissionAction.View)]
    public async Task<IActionResult> Gst(DateOnly? from, DateOnly? to, bool allBranches = false, CancellationToken ct = default)
    {
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        return Ok(await reports.GstAsync(Scope(allBranches), f, t, ct));
    }

    /// <summary>Management dashboard — both sides of the business for one period plus stock and credit warnings.</summary>
    [HttpGet("mis"), Permission("reports.mis", PermissionAction.View)]
    public async Task<IActionResult> Mis(DateOnly? from, DateOnly? to, int take = 10, bool allBranches = false, CancellationToken ct = default)
    {
        // The validated period drives only the period sales and the movers lists. The "today"
        // figures, stock warnings and dues always use the current date.
        if (!Period(from, to, out var f, out var t, out var bad)) return bad!;
        var s = Scope(allBranches);
        var today = Today;
        // Today's sales and purchases are grouped by day with returns included, so Net already has
        // returns taken into account, and the totals below sum every row.
        var todaySales = await reports.SalesReportAsync(s, today, today, "day", true, null, null, ct, null);
        var todayPurchases = await reports.PurchaseReportAsync(s, today, today, "day", true, null, ct, null);
        var period = await reports.SalesReportAsync(s, f, t, "day", true, null, null, ct, null);
        // Asks only for items below their minimum stock. The number of rows returned becomes
        // minimumStock.
        var below = await reports.StockDetailsAsync(s, today, new StockFilter(null, null, null, null), false, true, false, null, ct);
        var recv = await reports.OutstandingAsync(s, today, true, true, null, ct);
        var pay = await reports.OutstandingAsync(s, today, false, true, null, ct);
        // Requests batch-wise rows that expire within 30 days, with zero rows hidden. expiringSoon
        // then counts the returned rows whose Qty is positive.
        var stock = await reports.StockDetailsAsync(s, today, new StockFilter(null, null, null, null), true, false, true, 30, ct);
        var expiring = stock.Count(r => r.Qty > 0);
        // take is held within 1..100, so take=0 becomes 1 and take=500 becomes 100.
        var (top, fast, slow) = await reports.MoversAsync(s, f, t, Math.Clamp(take, 1, 100), ct);
        // Receivable and payable are totals of the party-wise outstanding rows as of today.
        return Ok(new
        {
            todaySales = todaySales.Sum(r => r.Net), todayBills = todaySales.Sum(r => r.Bills),
            todayPurchases = todayPurchases.Sum(r => r.Net),
            periodSales = period.Sum(r => r.Net), periodBills = period.Sum(r => r.Bills), periodProfit = period.Sum(r => r.Profit),
            minimumStock = below.Count, expiringSoon = expiring,
            receivable = recv.Sum(r => r.Balance), payable = pay.Sum(r => r.Balance),
            top, fast, slow,
        });
    }
}
