/*
 * Serves the shift endpoints for the caller's branch: the denomination catalogue, history, the
 * current or a given shift, opening and closing. Every query is filtered by the branch from the
 * request context, and reads use no tracking. Open and close hand the work to CashSessionService.
 * Both then rebuild the response through DetailAsync, which merges the stored shift, the cashier's
 * name, the parsed note counts and a live summary from the service. A PostingException thrown by
 * the service becomes a 422 with its message.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>Cash-session (shift) endpoints — open, close, summary, and history.</summary>
[ApiController]
[Authorize]
[Route("api/cash-sessions")]
public sealed class CashSessionController(BririVexDbContext db, IRequestContext ctx, CashSessionService svc)
    : ControllerBase
{
    /// <summary>
    /// These read Value through the null-forgiving operator, so a request context without a company
    /// or branch throws InvalidOperationException on first use.
    /// </summary>
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;

    /// <summary>GET /api/cash-sessions/denominations — the national banknote catalogue.</summary>
    [HttpGet("denominations")]
    [Permission("sales.cash-session", PermissionAction.View)]
    public IActionResult Denominations() =>
        Ok(CashSessionService.Denominations.Select(d =>
            new { Key = d.Item1, Face = d.Item2, Coin = d.Item1.StartsWith('c') }));

    /// <summary>
    /// GET /api/cash-sessions — shift history. <c>from</c>/<c>to</c> default to today; always includes
    /// any open shift. <c>cashierId</c> narrows to one cashier.
    /// </summary>
    [HttpGet]
    [Permission("sales.cash-session", PermissionAction.View)]
    public async Task<IActionResult> List(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] Guid? cashierId,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null,
        [FromQuery] bool desc = false)
    {
        // Local midnight of the start day, converted to UTC, because ToDateTime yields an
        // unspecified kind that ToUniversalTime treats as local.
        var fromDate = (from ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue).ToUniversalTime();
        // With only from given, to falls back to it and the window covers that single day.
        // AddDays(1) turns the end day into an exclusive bound at the next local midnight.
        var toDate = (to ?? from ?? DateOnly.FromDateTime(DateTime.Today)).AddDays(1)
            .ToDateTime(TimeOnly.MinValue).ToUniversalTime();

        // Open shifts pass the filter whatever their opening time, so a shift left open from an
        // earlier day still shows in today's list.
        var query = db.CashSessions.AsNoTracking()
            .Where(s => s.BranchId == Branch && ((s.OpenedAtUtc >= fromDate && s.OpenedAtUtc < toDate)
                                                 || s.ClosedAtUtc == null));
        if (cashierId is { } c) query = query.Where(s => s.CashierId == c);

        // The database sorts newest first, and the later projection keeps that order.
        var rows = await query.OrderByDescending(s => s.OpenedAtUtc).ToListAsync();
        // Loads every user's name keyed by id so each row resolves its cashier without a query per
        // row. An unknown cashier id shows as an empty name.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName);

        // Live expected-cash for the open shifts; closed shifts read their stored snapshot.
        var live = new Dictionary<Guid, decimal>();
        // Each summary is awaited in turn, so the service runs once per open shift.
        foreach (var open in rows.Where(s => s.ClosedAtUtc == null))
            live[open.Id] = (await svc.SummaryAsync(open)).ExpectedCash;

        // A value found in live replaces the stored ExpectedCash. Closed rows keep their stored
        // figure.
        var all = rows.Select(s => new
        {
            s.Id,
            Cashier = users.GetValueOrDefault(s.CashierId, ""),
            s.CashierId,
            s.OpenedAtUtc,
            s.ClosedAtUtc,
            Status = s.ClosedAtUtc == null ? "Open" : "Closed",
            s.OpeningFloat,
            ExpectedCash = live.TryGetValue(s.Id, out decimal e) ? e : s.ExpectedCash,
            s.CountedCash,
            s.Difference,
            s.Notes
        }).ToList();

        // Without a page number the whole list is returned. With one, Paging.ToPage gets an extra
        // count of open rows and totals of the four money columns.
        if (page is null) return Ok(all);
        return Ok(Paging.ToPage(all, page, size, sort, desc, new()
        {
            ["open"] = all.Count(r => r.Status == "Open")
        }, Paging.SumOf(all, new[] { "openingFloat", "expectedCash", "countedCash", "difference" })));
    }

    /// <summary>
    /// GET /api/cash-sessions/current — the cashier's open shift for the tenant's branch, or
    /// <c>data: null</c> when none is open.
    /// </summary>
    [HttpGet("current")]
    [Permission("sales.cash-session", PermissionAction.View)]
    public async Task<IActionResult> Current()
    {
        // If the user somehow has more than one open shift here, the newest one is returned.
        var s = await db.CashSessions.AsNoTracking()
            .Where(x => x.BranchId == Branch && x.CashierId == ctx.UserId && x.ClosedAtUtc == null)
            .OrderByDescending(x => x.OpenedAtUtc)
            .FirstOrDefaultAsync();

        // No open shift gives 200 with a null body, not 404 (Ok(null) would answer 204 with no body).
        return s is null ? new JsonResult(null) : Ok(await DetailAsync(s));
    }

    /// <summary>GET /api/cash-sessions/{id}.</summary>
    [HttpGet("{id:guid}")]
    [Permission("sales.cash-session", PermissionAction.View)]
    public async Task<IActionResult> Get(Guid id)
    {
        // Matching the branch as well as the id makes a shift from another branch look like a
        // missing one.
        var s = await db.CashSessions.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        return s is null ? NotFound(new { error = "Shift not found." }) : Ok(await DetailAsync(s));
    }

    private async Task<object> DetailAsync(CashSession s)
    {
        var cashierName = await db.Users.AsNoTracking()
            .Where(u => u.Id == s.CashierId).Select(u => u.FullName).FirstOrDefaultAsync();
        // A null or empty column gives empty counts, and a stored JSON null also falls back to an
        // empty dictionary. Malformed JSON throws JsonException.
        var denoms = string.IsNullOrEmpty(s.DenominationsJson)
            ? new Dictionary<string, int>()
            : JsonSerializer.Deserialize<Dictionary<string, int>>(s.DenominationsJson) ?? new();

        return new
        {
            session = new
            {
                s.Id,
                s.CashierId,
                s.OpenedAtUtc,
                s.ClosedAtUtc,
                s.OpeningFloat,
                s.ExpectedCash,
                s.CountedCash,
                s.Difference,
                s.Notes,
                Status = s.ClosedAtUtc == null ? "Open" : "Closed"
            },
            cashier = cashierName,
            denominations = denoms,
            summary = await svc.SummaryAsync(s)
        };
    }

    /// <summary>POST /api/cash-sessions/open.</summary>
    [HttpPost("open")]
    [Permission("sales.cash-session", PermissionAction.Create)]
    public async Task<IActionResult> Open(OpenRequest req)
    {
        try
        {
            // ctx.UserId is unwrapped the same way as Company and Branch, so a request without a
            // user id throws here.
            var s = await svc.OpenAsync(Company, Branch, ctx.UserId!.Value, req.OpeningFloat, req.Notes);
            return Ok(await DetailAsync(s));
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    /// <summary>POST /api/cash-sessions/{id}/close.</summary>
    [HttpPost("{id:guid}/close")]
    [Permission("sales.cash-session", PermissionAction.Create)]
    public async Task<IActionResult> Close(Guid id, CloseRequest req)
    {
        // The permission set is looked up from the caller's "role" claim. A missing claim passes
        // null.
        var perms = await PermissionCache.GetAsync(
            HttpContext.RequestServices, User.FindFirst("role")?.Value);
        // Approval needs both an entry for sales.cash-session and its Approve flag. Any other case
        // closes as a non-approver.
        bool approver = perms.TryGetValue("sales.cash-session", out var p) && p.Approve;

        try
        {
            // A body without denominations is sent to the service as an empty count, not null.
            var s = await svc.CloseAsync(Company, Branch, ctx.UserId!.Value, id,
                req.Denominations ?? new(), req.Notes, approver);
            return Ok(await DetailAsync(s));
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    /// <summary>Request body for opening a shift.</summary>
    /// <param name="OpeningFloat">Cash counted into the drawer at open.</param>
    /// <param name="Notes">Free-text note.</param>
    public sealed record OpenRequest(decimal OpeningFloat, string? Notes);

    /// <summary>Request body for closing a shift.</summary>
    /// <param name="Denominations">Count per denomination, keyed as in <see cref="CashSessionService.Denominations"/>.</param>
    /// <param name="Notes">Free-text note.</param>
    public sealed record CloseRequest(Dictionary<string, int>? Denominations, string? Notes);
}
