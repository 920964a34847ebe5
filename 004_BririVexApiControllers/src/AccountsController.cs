/*
 * Exposes HTTP endpoints that post, edit, cancel and list manual accounting vouchers for the
 * caller's company and branch. Each post or edit action maps its body to a posting request and
 * hands the service call to Run; an edit passes the route id as the voucher to replace. Run turns
 * a PostingException into a 422 and a success into the voucher's id, number and date. Cancel
 * checks delete rights by the voucher's own type, cancels through the service, then saves an audit
 * row. Vouchers validates the requested types, checks view rights per type, filters and sorts the
 * query, and adds category and user names to each row.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

// Accounting entries: every entry below is posted through the voucher engine.
[ApiController]
[Authorize]
[Route("api/accounts")]
public sealed partial class AccountsController(BririVexDbContext db, IRequestContext ctx, VoucherPostingService posting) : ControllerBase
{
    private readonly BririVexDbContext _db = db;
    private readonly IRequestContext _ctx = ctx;
    private readonly VoucherPostingService _posting = posting;

    /// <summary>The ledgers the sales and purchase bills post to; the expense and income pickers leave them out.</summary>
    private static readonly string[] TradingSystem =
        [nameof(SystemAccount.Sales), nameof(SystemAccount.SalesReturn), nameof(SystemAccount.Purchase), nameof(SystemAccount.PurchaseReturn)];
    private const string ReversalPrefix = "Reversal: ";
    /// <summary>The GST input and output ledgers and the two discount ledgers, told apart by their SystemAccount.</summary>
    private static readonly SystemAccount[] TaxOrDiscount =
    [
        SystemAccount.InputCgst, SystemAccount.InputSgst, SystemAccount.InputIgst, SystemAccount.InputCess,
        SystemAccount.OutputCgst, SystemAccount.OutputSgst, SystemAccount.OutputIgst, SystemAccount.OutputCess,
        SystemAccount.DiscountAllowed, SystemAccount.DiscountReceived,
    ];

    /// <summary>
    /// Both unwrap nullable context values, so they throw when the request context has no company
    /// or branch set.
    /// </summary>
    private Guid Company => _ctx.CompanyId!.Value;
    private Guid Branch => _ctx.BranchId!.Value;

    /// <summary>
    /// Each Map overload gathers the pay-mode, account and instrument fields into one MoneyLeg and
    /// passes the rest through in constructor order; the DTO type picks the overload.
    /// </summary>
    private ExpenseIncomeRequest Map(ExpenseDto d)
        => new(d.Date, d.LedgerId, d.Amount,
            new MoneyLeg(d.PayMode, d.AccountId, d.InstrumentNo, d.InstrumentDate),
            d.CategoryId, d.GstPercent, d.InterState,
            d.Reference, d.Narration, d.Remarks);

    private static LedgerVoucherRequest Map(LedgerVoucherDto d)
        => new(d.Date, d.IsReceipt, d.LedgerId, d.Amount,
            new MoneyLeg(d.PayMode, d.AccountId, d.InstrumentNo, d.InstrumentDate),
            d.Reference, d.Narration, d.Remarks);

    /// <summary>
    /// Discount, the auto-allocate flag and explicit allocations reach the service unchanged, so
    /// allocation rules are decided there.
    /// </summary>
    private static PartySettlementRequest Map(SettlementDto d)
        => new(d.Date, d.PartyId, d.Amount,
            new MoneyLeg(d.PayMode, d.AccountId, d.InstrumentNo, d.InstrumentDate),
            d.Discount, d.AutoAllocate, d.Allocations,
            d.Reference, d.Narration, d.Remarks);

    /// <summary>
    /// Expense and income share ExpenseDto and one service method: only the isExpense flag and the
    /// permission key differ.
    /// </summary>
    [HttpPost("expense")]
    [Permission("accounts.expense", PermissionAction.Create)]
    public Task<IActionResult> Expense(ExpenseDto d) => Run(() => _posting.PostExpenseIncomeAsync(Company, Branch, isExpense: true, Map(d)));

    // PUT = EDIT: re-post the existing voucher identified by id.
    [HttpPut("expense/{id:guid}")]
    [Permission("accounts.expense", PermissionAction.Edit)]
    public Task<IActionResult> EditExpense(Guid id, ExpenseDto d) => Run(() => _posting.PostExpenseIncomeAsync(Company, Branch, isExpense: true, Map(d), replaces: id));

    [HttpPost("income")]
    [Permission("accounts.income", PermissionAction.Create)]
    public Task<IActionResult> Income(ExpenseDto d) => Run(() => _posting.PostExpenseIncomeAsync(Company, Branch, isExpense: false, Map(d)));

    [HttpPut("income/{id:guid}")]
    [Permission("accounts.income", PermissionAction.Edit)]
    public Task<IActionResult> EditIncome(Guid id, ExpenseDto d) => Run(() => _posting.PostExpenseIncomeAsync(Company, Branch, isExpense: false, Map(d), replaces: id));

    /// <summary>
    /// Contra and journal bodies already have the service's request shape and go through without
    /// mapping.
    /// </summary>
    [HttpPost("contra")]
    [Permission("accounts.contra", PermissionAction.Create)]
    public Task<IActionResult> Contra(ContraRequest d) => Run(() => _posting.PostContraAsync(Company, Branch, d));

    [HttpPut("contra/{id:guid}")]
    [Permission("accounts.contra", PermissionAction.Edit)]
    public Task<IActionResult> EditContra(Guid id, ContraRequest d) => Run(() => _posting.PostContraAsync(Company, Branch, d, replaces: id));

    [HttpPost("voucher")]
    [Permission("accounts.voucher", PermissionAction.Create)]
    public Task<IActionResult> LedgerVoucher(LedgerVoucherDto d) => Run(() => _posting.PostLedgerVoucherAsync(Company, Branch, Map(d)));

    [HttpPut("voucher/{id:guid}")]
    [Permission("accounts.voucher", PermissionAction.Edit)]
    public Task<IActionResult> EditLedgerVoucher(Guid id, LedgerVoucherDto d) => Run(() => _posting.PostLedgerVoucherAsync(Company, Branch, Map(d), replaces: id));

    /// <summary>
    /// Receipt and payment share SettlementDto; isReceipt alone sets the direction of the
    /// settlement.
    /// </summary>
    [HttpPost("receipt")]
    [Permission("accounts.receipt", PermissionAction.Create)]
    public Task<IActionResult> Receipt(SettlementDto d) => Run(() => _posting.PostSettlementAsync(Company, Branch, isReceipt: true, Map(d)));

    [HttpPut("receipt/{id:guid}")]
    [Permission("accounts.receipt", PermissionAction.Edit)]
    public Task<IActionResult> EditReceipt(Guid id, SettlementDto d) => Run(() => _posting.PostSettlementAsync(Company, Branch, isReceipt: true, Map(d), replaces: id));

    [HttpPost("payment")]
    [Permission("accounts.payment", PermissionAction.Create)]
    public Task<IActionResult> Payment(SettlementDto d) => Run(() => _posting.PostSettlementAsync(Company, Branch, isReceipt: false, Map(d)));

    [HttpPut("payment/{id:guid}")]
    [Permission("accounts.payment", PermissionAction.Edit)]
    public Task<IActionResult> EditPayment(Guid id, SettlementDto d) => Run(() => _posting.PostSettlementAsync(Company, Branch, isReceipt: false, Map(d), replaces: id));

    [HttpPost("journal")]
    [Permission("accounts.journal", PermissionAction.Create)]
    public Task<IActionResult> Journal(JournalRequest d) => Run(() => _posting.PostJournalAsync(Company, Branch, d));

    [HttpPut("journal/{id:guid}")]
    [Permission("accounts.journal", PermissionAction.Edit)]
    public Task<IActionResult> EditJournal(Guid id, JournalRequest d) => Run(() => _posting.PostJournalAsync(Company, Branch, d, replaces: id));

    /// <summary>
    /// The posting call is passed as a lambda so it runs inside this try; only PostingException is
    /// turned into a response, and any other exception propagates.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<Voucher>> post)
    {
        try
        {
            var v = await post();
            return Ok(new { v.Id, v.Number, v.Date });
        }
        catch (PostingException e)
        {
            return UnprocessableEntity(new { error = e.Message });
        }
    }

    [HttpDelete("vouchers/{id:guid}")]
    public async Task<IActionResult> Cancel(Guid id, [FromQuery] string? reason)
    {
        // The voucher is read first, without tracking, to get the type for the rights check and
        // the type and number for the audit detail.
        var v = await _db.Vouchers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (v is null) return NotFound();
        // One route serves every voucher type, so rights are checked in code against the loaded
        // type instead of through an attribute.
        if (!await AllowedFor(v.Type, PermissionAction.Delete)) return StatusCode(403, new { error = "You do not have rights to delete this voucher." });
        // A failed cancel returns 422 here, before any audit row is added.
        try { await _posting.CancelAsync(Company, id, reason); }
        catch (PostingException e) { return UnprocessableEntity(new { error = e.Message }); }

        // With no reason the interpolated detail ends in a space, which Trim removes.
        _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = Company, BranchId = Branch, UserId = _ctx.UserId,
            AtUtc = DateTime.UtcNow, Action = "accounts.voucher.cancel",
            Entity = "Voucher", EntityId = id, Detail = $"{v.Type} {v.Number} {reason}".Trim(),
        });
        // The audit row is saved in its own call, after CancelAsync has returned.
        await _db.SaveChangesAsync();
        return NoContent();
    }

    // Manual vouchers of the requested types, filterable by date range / party / account /
    // category / pay-mode / status / free-text.
    [HttpGet("vouchers")]
    public async Task<IActionResult> Vouchers(
        [FromQuery] string? types, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] Guid? partyId, [FromQuery] bool includeCancelled = false,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery(Name = "q")] string? search = null, [FromQuery] bool partyOnly = false,
        [FromQuery] Guid? accountId = null, [FromQuery] Guid? categoryId = null, [FromQuery] string? payMode = null)
    {
        // Entries are comma-separated, trimmed and parsed case-insensitively; one that does not
        // parse becomes null, so "expense,foo" yields one value and one null.
        var typeList = (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => Enum.TryParse<VoucherType>(t, true, out var p) ? (VoucherType?)p : null).ToList();
        // A missing or empty list, an unparsed entry or a type outside ManualTypes rejects the
        // whole request with 400.
        if (typeList.Count == 0 || typeList.Any(t => t is null || !VoucherPostingService.ManualTypes.Contains(t.Value)))
            return BadRequest(new { error = "Unknown voucher type." });
        var tl = typeList.Select(t => t!.Value).ToList();

        // Distinct checks each type once; a single denied type refuses the whole listing.
        foreach (var t in tl.Distinct())
            if (!await AllowedFor(t, PermissionAction.View))
                return StatusCode(403, new { error = "You do not have rights to view these vouchers." });

        // Document-generated vouchers (SourceDocumentId set) are not listed here.
        var q = _db.Vouchers.AsNoTracking().Include(v => v.Entries)
            .Where(v => tl.Contains(v.Type) && v.SourceDocumentId == null);
        // Both bounds are inclusive, and a missing bound leaves that side open.
        if (from is not null) q = q.Where(v => v.Date >= from);
        if (to is not null) q = q.Where(v => v.Date <= to);
        // partyId matches one party, while partyOnly keeps any voucher that has a party; both may
        // apply together.
        if (partyId is not null) q = q.Where(v => v.PartyId == partyId);
        if (partyOnly) q = q.Where(v => v.PartyId != null);
        // A voucher matches when any of its lines uses the account.
        if (accountId is not null) q = q.Where(v => v.Entries.Any(e => e.AccountId == accountId));
        if (categoryId is not null) q = q.Where(v => v.CategoryId == categoryId);
        // The pay mode is trimmed and compared exactly against each line's PaymentMode.
        if (!string.IsNullOrWhiteSpace(payMode)) { var pm = payMode.Trim(); q = q.Where(v => v.Entries.Any(e => e.PaymentMode == pm)); }
        // By default only Posted vouchers appear; includeCancelled drops the status filter
        // entirely rather than adding cancelled ones to it.
        if (!includeCancelled) q = q.Where(v => v.Status == DocumentStatus.Posted);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The escaped text is wrapped in % so it matches anywhere in a field, and backslash is
            // the escape character passed to every Like below.
            var s = search.Trim(); var like = "%" + PortableQueries.LikeEscape(s) + "%";
            // Account names live on the voucher lines: resolve matching accounts by id first.
            var accIds = _db.Accounts.Where(a => EF.Functions.Like(a.Name, like, "\\")).Select(a => a.Id);
            // A voucher matches on its number, reference, narration, or any line whose account
            // name matches; null reference and narration are skipped.
            q = q.Where(v => EF.Functions.Like(v.Number, like, "\\")
                || (v.Reference != null && EF.Functions.Like(v.Reference, like, "\\"))
                || (v.Narration != null && EF.Functions.Like(v.Narration, like, "\\"))
                || v.Entries.Any(e => accIds.Contains(e.AccountId)));
        }
        // Newest date first, with creation time ordering vouchers that share a date.
        q = q.OrderByDescending(v => v.Date).ThenByDescending(v => v.CreatedAtUtc);
        // Unpaged requests stop at 2000 rows; with a page, every filtered row is loaded and handed
        // on with the paging and sort arguments.
        var list = await (page.HasValue ? q : q.Take(2000)).ToListAsync();
        var names = await AccountInfoAsync();
        // Category and user names are fetched in one query each, only for ids present on the
        // loaded vouchers.
        var catIds = list.Where(v => v.CategoryId.HasValue).Select(v => v.CategoryId!.Value).Distinct().ToList();
        var cats = await _db.Lookups.AsNoTracking().Where(l => catIds.Contains(l.Id)).ToDictionaryAsync(l => l.Id, l => l.Name);
        var userIds = list.Where(v => v.CreatedBy.HasValue).Select(v => v.CreatedBy!.Value).Distinct().ToList();
        var users = await _db.Users.AsNoTracking().Where(u => userIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.UserName);
        var rows = list.Select(v => Summary(v, names, cats, users)).ToList();
        // The paged and unpaged forms return different shapes: a paged result versus a plain array
        // of summaries.
        return page.HasValue ? Ok(PageSummaries(rows, page, size, sort, desc)) : Ok(rows);
    }
}
