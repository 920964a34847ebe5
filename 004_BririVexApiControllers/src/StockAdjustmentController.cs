/*
 * Exposes stock adjustment endpoints limited to the company and branch held in IRequestContext.
 * Reads query BririVexDbContext directly without change tracking. Posting and cancelling are handed to
 * StockAdjustmentService, and any PostingException it throws becomes a 422 response. The scan
 * lookup is handed to StockService. The list endpoint loads every matching adjustment into memory
 * and computes quantity and value totals per row, then either returns the plain rows or a page
 * with overall totals and status counts.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>
/// Stock Adjustment — list the posted/cancelled adjustments of the current branch,
/// show one adjustment with its lines, look up items by scan code or name, post a new
/// adjustment and cancel a posted one.
///
/// Each adjustment row carries its own number / reason / date / remarks / status / value-in
/// / value-out / net value so the grid can show a business-level summary without
/// joining ledger lines on the client.
/// </summary>
[ApiController]
[Authorize]
[Route("api/stock-adjustments")]
public sealed class StockAdjustmentController : ControllerBase
{
    private readonly BririVexDbContext db;
    private readonly IRequestContext ctx;
    private readonly StockAdjustmentService svc;
    private readonly StockService stock;

    public StockAdjustmentController(
        BririVexDbContext db,
        IRequestContext ctx,
        StockAdjustmentService svc,
        StockService stock)
    {
        this.db = db;
        this.ctx = ctx;
        this.svc = svc;
        this.stock = stock;
    }

    /// <summary>
    /// Both properties use Nullable.Value, so a request whose context lacks a company or branch
    /// throws InvalidOperationException here. Every read below filters on Branch, so callers only
    /// ever see their own branch's adjustments.
    /// </summary>
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;

    /* ---------------------------------------------------------------- */
    /*  GET /api/stock-adjustments?from=&to=&reason=&q=&page=...        */
    /* ---------------------------------------------------------------- */
    [HttpGet]
    [Permission("stock.adjustment", PermissionAction.View)]
    public async Task<IActionResult> List(
        [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to,
        [FromQuery] AdjustmentReason? reason,
        [FromQuery] string? status,
        [FromQuery] int? page = null, [FromQuery] int? size = null,
        [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery(Name="q")] string? search = null)
    {
        // With neither date given, the range is today only; with only from given, it is that
        // single day. If to is earlier than from, no rows match.
        var f = from ?? DateOnly.FromDateTime(DateTime.Today);
        var t = to ?? f;

        var query = db.StockAdjustments.AsNoTracking().Include(a => a.Lines)
            .Where(a => a.BranchId == this.Branch && a.Date >= f && a.Date <= t);

        if (reason is not null)
            query = query.Where(a => a.Reason == reason.Value);

        // Only the exact, case-sensitive strings "Posted" and "Cancelled" filter by status; null
        // or any other value returns both.
        if (status == "Posted")
            query = query.Where(a => a.Status == DocumentStatus.Posted);
        else if (status == "Cancelled")
            query = query.Where(a => a.Status == DocumentStatus.Cancelled);

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text is escaped and wrapped in % so it matches anywhere, and each Like
            // call names backslash as its escape character. A row matches on its number, on its
            // non-null remarks, or when any line's item name or code matches.
            var like ="%" + PortableQueries.LikeEscape(search.Trim())+"%";
            query = query.Where(a =>
                EF.Functions.Like(a.Number, like, "\\") ||
                (a.Remarks != null && EF.Functions.Like(a.Remarks, like, "\\")) ||
                a.Lines.Any(l => db.Items.Any(i => i.Id == l.ItemId &&
                    (EF.Functions.Like(i.Name, like, "\\") || EF.Functions.Like(i.Code, like, "\\")))));
        }
        // This date-then-creation order is what callers get when page is omitted; ToPage is also
        // given the sort and desc arguments.
        query = query.OrderBy(a => a.Date).ThenBy(a => a.CreatedAtUtc);

        // The whole filtered set is materialised, because the per-row aggregates and the totals
        // below are computed in memory before any paging.
        var all = await query.ToListAsync();
        // Every user is loaded to resolve CreatedBy names; a null creator or an unknown user id
        // gives an empty string.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName);
        // Each line value is rounded to 2 decimals before summing. For example, lines of +3 at
        // cost 2.50 and -2 at cost 4.00 give QtyIn 3, QtyOut 2, ValueIn 7.50, ValueOut 8.00 and
        // NetValue -0.50. Zero-difference lines count toward Items but toward neither side.
        var rows = all.Select(a => new
        {
            Id = a.Id,
            Number = a.Number,
            Date = a.Date,
            Reason = a.Reason.ToString(),
            Status = a.Status.ToString(),
            Remarks = a.Remarks,
            Items = a.Lines.Count,
            // Aggregate signed deltas + value
            QtyIn = a.Lines.Where(l => l.DifferenceQty > 0).Sum(l => l.DifferenceQty),
            QtyOut = a.Lines.Where(l => l.DifferenceQty < 0).Sum(l => -l.DifferenceQty),
            ValueIn = a.Lines.Where(l => l.DifferenceQty > 0)
                .Sum(l => Math.Round(l.DifferenceQty * l.UnitCost, 2)),
            ValueOut = a.Lines.Where(l => l.DifferenceQty < 0)
                .Sum(l => Math.Round(-l.DifferenceQty * l.UnitCost, 2)),
            NetValue = a.Lines.Sum(l => Math.Round(l.DifferenceQty * l.UnitCost, 2)),
            CreatedBy = a.CreatedBy.HasValue ? users.GetValueOrDefault(a.CreatedBy.Value, "") : "",
        }).ToList();

        // Without a page number the response is a bare array, with no totals or status counts.
        if (page is null) return Ok(rows);

        // The five SumOf totals cover all rows, cancelled ones included, while the posted* totals
        // and the live count cover only rows that are not cancelled.
        var live = rows.Where(r => r.Status != "Cancelled").ToList();
        var sums = Paging.SumOf(rows, "qtyIn", "qtyOut", "valueIn", "valueOut", "netValue");
        sums["postedIn"] = live.Sum(r => r.ValueIn);
        sums["postedOut"] = live.Sum(r => r.ValueOut);
        sums["postedNet"] = live.Sum(r => r.NetValue);
        // Bucket / status counters for the segment strip.
        var statusFacets = new Dictionary<string, int>
        {
            ["live"] = live.Count,
            ["cancelled"] = rows.Count - live.Count,
        };
        // Totals and facets are computed over the entire filtered set, so they stay the same
        // whichever page is returned.
        return Ok(Paging.ToPage(rows, page, size, sort, desc, statusFacets, sums));
    }

    /// <summary>
    /// GET /api/stock-adjustments/{id} — the adjustment record with
    /// resolved item / batch / unit labels so the detail drawer is self-contained.
    /// </summary>
    [HttpGet("{id:guid}")]
    [Permission("stock.adjustment", PermissionAction.View)]
    public async Task<IActionResult> Get(Guid id)
    {
        // The id must also belong to the current branch, so another branch's adjustment gets the
        // same 404 as a missing one.
        var a = await db.StockAdjustments.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.BranchId == this.Branch);
        if (a is null) return NotFound(new { error = "Adjustment not found." });

        // Resolve item labels in one query.
        var ids = a.Lines.Select(l => l.ItemId).Distinct().ToList();
        // Global query filters are bypassed for items and units, so lines still get labels for
        // items or units those filters would otherwise hide.
        var items = await db.Items.AsNoTracking().IgnoreQueryFilters()
            .Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var unitIds = items.Values.Select(i => i.UnitId).Distinct().ToList();
        var units = await db.Units.AsNoTracking().IgnoreQueryFilters()
            .Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code);

        // Batch ids are not de-duplicated; repeats do not change the Contains filter.
        var batchIds = a.Lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value).ToList();
        var batches = await db.Batches.AsNoTracking()
            .Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.BatchNo);

        // Lines are ordered by creation time. An unresolved item gives null code and name and an
        // empty unit, and an unresolved batch gives a null BatchNo. Value uses the same 2-decimal
        // rounding as the list.
        return Ok(new
        {
            Id = a.Id,
            Number = a.Number,
            Date = a.Date,
            Reason = a.Reason.ToString(),
            Status = a.Status.ToString(),
            Remarks = a.Remarks,
            Lines = a.Lines.OrderBy(l => l.CreatedAtUtc).Select(l => new
            {
                Id = l.Id,
                ItemId = l.ItemId,
                BatchId = l.BatchId,
                Code = items.GetValueOrDefault(l.ItemId)?.Code,
                Name = items.GetValueOrDefault(l.ItemId)?.Name,
                Unit = items.TryGetValue(l.ItemId, out var it)
                    ? units.GetValueOrDefault(it.UnitId, "") : "",
                BatchNo = l.BatchId.HasValue ? batches.GetValueOrDefault(l.BatchId.Value) : null,
                SystemQty = l.SystemQty,
                PhysicalQty = l.PhysicalQty,
                DifferenceQty = l.DifferenceQty,
                UnitCost = l.UnitCost,
                Value = Math.Round(l.DifferenceQty * l.UnitCost, 2),
            }),
        });
    }

    /* ---------------------------------------------------------------- */
    /*  GET /api/stock-adjustments/scan?code=                          */
    /* ---------------------------------------------------------------- */
    /// <summary>
    /// Bar-code or SKU lookup for the modal.
    /// </summary>
    [HttpGet("scan")]
    [Permission("stock.adjustment", PermissionAction.View)]
    public async Task<IActionResult> Scan([FromQuery] string code)
    {
        // A missing code is sent as an empty string, pricing is always Retail, and the service
        // result is returned unchanged.
        var r = await stock.ScanAsync(Company, Branch, code ?? "", PricingMode.Retail);
        return Ok(r);
    }

    /// <summary>
    /// Typeahead item lookup for the Add-line modal. Returns at most 40 active items
    /// matching the search text, ordered by name.
    /// </summary>
    [HttpGet("items")]
    [Permission("stock.adjustment", PermissionAction.View)]
    public async Task<IActionResult> Items([FromQuery] string? q)
    {
        // Only active items are searched, and a missing q is passed as an empty string. Results
        // are capped at 40 after ordering by name.
        var rows = await PortableQueries.WhereMatches(
                db.Items.AsNoTracking().Where(i => i.IsActive),
                q ?? "")
            .OrderBy(i => i.Name)
            .Take(40)
            .Select(i => new
            {
                Id= i.Id,
                Code= i.Code,
                Name= i.Name,
                LocalName= i.LocalName,
                Mrp= i.Mrp,
                SalePrice= i.SalePrice,
                WholesalePrice= i.WholesalePrice,
                HsnCode= i.HsnCode,
                StoreLocation= i.StoreLocation,
            })
            .ToListAsync();
        return Ok(rows);
    }

    /* ---------------------------------------------------------------- */
    /*  POST /api/stock-adjustments                                      */
    /* ---------------------------------------------------------------- */
    [HttpPost]
    [Permission("stock.adjustment", PermissionAction.Edit)]
    public async Task<IActionResult> Post(AdjustmentRequest req)
    {
        try
        {
            // UserId must be present in the request context or .Value throws. The response carries
            // only the new id, number and line count.
            var a = await svc.PostAsync(Company, Branch, ctx.UserId!.Value, req);
            return Ok(new { Id = a.Id, Number = a.Number, Lines = a.Lines.Count });
        }
        catch (PostingException ex)
        {
            // Only PostingException is mapped to 422 with its message; any other exception
            // propagates.
            return UnprocessableEntity(new { error = ex.Message });
        }
    }

    /* ---------------------------------------------------------------- */
    /*  POST /api/stock-adjustments/{id}/cancel                          */
    /* ---------------------------------------------------------------- */
    public sealed record CancelBody(string Reason);

    [HttpPost("{id:guid}/cancel")]
    [Permission("stock.adjustment", PermissionAction.Delete)]
    public async Task<IActionResult> Cancel(Guid id, CancelBody body)
    {
        try
        {
            // Cancelling requires the Delete permission rather than Edit. The body's Reason is
            // passed to the service as given, and PostingException is mapped to 422 as in Post.
            var a = await svc.CancelAsync(Company, Branch, ctx.UserId!.Value, id, body.Reason);
            return Ok(new { Id = a.Id, Number = a.Number, Status = a.Status.ToString() });
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }
}
