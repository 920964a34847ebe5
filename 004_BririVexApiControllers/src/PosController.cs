/*
 * Serves a point-of-sale till over HTTP, with every action gated by a Permission attribute and
 * scoped by the request context's company and branch. Item scans and bill posting go to
 * StockService and SalesPostingService. Quick customer creation and held-bill discards write
 * through the EF context directly. Item search, customer lookup, the print context and bill
 * fetches are read-only queries with no tracking. The print context and posting both read the
 * role's permissions from PermissionCache, and both grant price override only with Approve on
 * sales.pos.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/pos")]
public sealed class PosController : ControllerBase
{
    private readonly BririVexDbContext _db;
    private readonly IRequestContext _ctx;
    private readonly StockService _stock;
    private readonly SalesPostingService _posting;

    public PosController(
        BririVexDbContext db,
        IRequestContext ctx,
        StockService stock,
        SalesPostingService posting)
    {
        _db = db;
        _ctx = ctx;
        _stock = stock;
        _posting = posting;
    }

    /// <summary>
    /// These throw when the request context has no company or branch resolved, so every action that
    /// uses them needs a request carrying both.
    /// </summary>
    private Guid Company => _ctx.CompanyId!.Value;
    private Guid Branch => _ctx.BranchId!.Value;

    // ---- scan (runs on Enter, returns ONE authoritative line) ----
    [HttpGet("scan")]
    [Api.Security.Permission("sales.pos", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Scan(
        [FromQuery, System.ComponentModel.DataAnnotations.Required] string code, [FromQuery] PricingMode mode = PricingMode.Retail)
    {
        // The result is returned unchanged; when the caller sends no mode, Retail pricing is used.
        var result = await _stock.ScanAsync(Company, Branch, code, mode);
        return Ok(result);
    }

    // ---- live search by name ----
    [HttpGet("items")]
    [Api.Security.Permission("sales.pos", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Search([FromQuery] string q, [FromQuery] int take = 30)
    {
        // A missing query becomes an empty string before matching. The page size is clamped, so
        // take=0 returns at most 1 row and take=500 at most 100.
        q = (q ?? "").Trim();
        var hits = await _db.Items.AsNoTracking()
            .Where(i => i.IsActive)
            .WhereMatches(q)
            .OrderBy(i => i.Name)
            .Take(Math.Clamp(take, 1, 100))
            .Select(i => new { i.Id, i.Code, i.Name, i.LocalName, i.Mrp, i.SalePrice,
                               i.WholesalePrice, i.HsnCode, i.StoreLocation })
            .ToListAsync();
        return Ok(hits);
    }

    // ---- customer lookup by mobile ----
    [HttpGet("customer")]
    [Api.Security.Permission("sales.pos", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Customer([FromQuery] string mobile)
    {
        // Only non-supplier parties match, and the mobile is compared exactly as sent.
        // CreateCustomer stores digits only, so the caller must send the same bare 10 digits.
        var p = await _db.Parties.AsNoTracking()
                   .FirstOrDefaultAsync(x => x.Mobile == mobile && x.Type != Domain.Parties.PartyType.Supplier);
        if (p is null) return NotFound();

        // Net of settlements — a lookup must never offer an already-settled amount for
        // collection again.
        var pendingQ = _db.OpenBills.Where(b => b.PartyId == p.Id && b.IsReceivable)
                          .Select(b => b.Amount - b.Settled);
        // Example: a receivable bill of 1000 with 400 settled plus an unsettled bill of 250 gives
        // a balance of 850.
        var pending = await PortableQueries.SumExactAsync(pendingQ, _db);

        return Ok(new { p.Id, p.Name, p.Mobile, p.Gstin, p.PriceLevel, p.LoyaltyPoints,
                        previousBalance = pending, stateCode = p.Address.StateCode });
    }

    /// <summary>
    /// Create a customer on the spot, late in a bill (walk-in who turns out to be B2B and
    /// needs a GST-compliant invoice). Phone-led like the lookup: mobile is the identity,
    /// so a duplicate mobile is refused rather than shadowed.
    /// </summary>
    public sealed record QuickCustomer(
        string Mobile, string Name, string? Address, string? Gstin, string? StateCode);

    [HttpPost("customers")]
    [Api.Security.Permission("master.customers", Domain.Security.PermissionAction.Create)]
    public async Task<IActionResult> CreateCustomer(QuickCustomer c)
    {
        // Only digits are kept, so "98765 43210" becomes "9876543210" and passes. "+91
        // 98765-43210" becomes 12 digits and is rejected.
        var mobile = new string((c.Mobile ?? "").Where(char.IsDigit).ToArray());
        if (mobile.Length != 10) return BadRequest(new { error = "Enter a 10-digit mobile number." });
        if (string.IsNullOrWhiteSpace(c.Name))
            return BadRequest(new { error = "Customer name is required." });

        // Same scope as the lookup, so a supplier sharing this mobile does not block the new
        // customer.
        var dup = await _db.Parties.AnyAsync(p => p.Mobile == mobile && p.Type != Domain.Parties.PartyType.Supplier);
        if (dup) return Conflict(new { error = "A customer with this mobile already exists." });

        // One ledger per party, under Sundry Debtors, so receivables get a real account.
        var sundryDebtors = await _db.AccountGroups.FirstAsync(g => g.Name == "Sundry Debtors");
        // The ledger and the party share the code "C" plus the mobile, e.g. C9876543210.
        var ledger = new Domain.Accounting.Account
        {
            CompanyId = Company, GroupId = sundryDebtors.Id,
            Name = c.Name.Trim(), Code = "C" + mobile,
        };
        // A blank GSTIN is stored as null; otherwise it is trimmed and upper-cased. An explicit
        // StateCode wins over the GSTIN prefix even when the two differ.
        var party = new Domain.Parties.Party
        {
            CompanyId = Company, Type = Domain.Parties.PartyType.Customer,
            Code = "C" + mobile, Name = c.Name.Trim(), Mobile = mobile,
            Gstin = string.IsNullOrWhiteSpace(c.Gstin) ? null : c.Gstin.Trim().ToUpperInvariant(),
            LedgerId = ledger.Id,
            Address = new Domain.Organization.Address
            {
                Line1 = c.Address,
                // GSTIN's first two digits are the state code — carry it when the
                // GSTIN is given without an explicit place of supply.
                StateCode = c.StateCode ?? (c.Gstin?.Trim() is { Length: >= 2 } g ? g[..2] : null),
            },
        };
        // Both rows are saved by one SaveChangesAsync call, so the ledger and the party are
        // committed together.
        _db.Accounts.Add(ledger);
        _db.Parties.Add(party);
        await _db.SaveChangesAsync();
        // Same shape as the lookup response; a party that was just created has no open bills, so
        // its balance is 0.
        return Ok(new { party.Id, party.Name, party.Mobile, party.Gstin,
                        party.PriceLevel, party.LoyaltyPoints, previousBalance = 0m,
                        stateCode = party.Address.StateCode });
    }

    // ---- tax-invoice print context (single authenticated fetch) ----
    [HttpGet("context")]
    [Api.Security.Permission("sales.pos", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Context([FromServices] SettingsService settings)
    {
        var co = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == Company);
        var br = await _db.Branches.AsNoTracking().FirstAsync(b => b.Id == Branch);
        // FirstAsync throws if the company, branch or current user row is missing, instead of
        // returning a partial context.
        var u = await _db.Users.AsNoTracking().FirstAsync(x => x.Id == _ctx.UserId);

        // Each setting is read for this company with the current branch passed along.
        async Task<string?> S(string k) => await settings.GetAsync(Company, k, Branch);

        // Who may do what on this till: the screen hides what the role lacks
        // (the server enforces regardless).
        var p = await Api.Security.PermissionCache.GetAsync(HttpContext.RequestServices,
            User.FindFirst("role")?.Value);

        // every settings key in one round trip
        var tillSettings = new Dictionary<string, string?>();
        // Every public field of SettingsService.Keys is used as a key, so a new string constant
        // there appears in the payload automatically. A non-string or instance field would make
        // the cast or GetValue throw.
        foreach (var field in typeof(SettingsService.Keys).GetFields())
        {
            var key = (string)field.GetValue(null)!;
            tillSettings[key] = await S(key);
        }

        // Each right is false when the role has no entry for that permission.
        var rights = new
        {
            priceOverride = p.TryGetValue("sales.pos", out var ppos) && ppos.Approve,
            heldBills = p.TryGetValue("sales.held-bills", out var phold) && phold.View,
            reprint = p.TryGetValue("sales.reprint", out var preprint) && preprint.View,
        };

        // Each address part uses the branch value and falls back to the company's, and blank parts
        // are dropped. A branch with no Line1 prints the company's Line1. The state code falls
        // back the same way.
        return Ok(new
        {
            company = new { co.Name, co.SubHeading, co.Gstin, co.Fssai, co.Phone, co.Email,
                            address = new[] { br.Address.Line1 ?? co.Address.Line1,
                                              br.Address.Line2 ?? co.Address.Line2,
                                              br.Address.City ?? co.Address.City }
                                    .Where(s => !string.IsNullOrWhiteSpace(s)),
                            stateCode = br.Address.StateCode ?? co.Address.StateCode,
                            upiId = co.Bank.UpiId, co.InvoiceFooter },
            branch = new { br.Id, br.Name, br.Code },
            cashier = new { u.Id, u.FullName, u.UserName },
            settings = tillSettings,
            rights,
        });
    }

    // ---- held bills ----
    [HttpGet("held")]
    [Api.Security.Permission("sales.held-bills", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Held()
    {
        // Lists drafts from every cashier at this branch, newest first; CashierId is returned so
        // the screen can tell them apart.
        var held = await _db.SalesDocuments.AsNoTracking()
            .Where(d => d.BranchId == Branch && d.Status == DocumentStatus.Draft)
            .OrderByDescending(d => d.CreatedAtUtc)
            .Select(d => new { d.Id, d.Number, d.CustomerName, d.CustomerMobile, d.NetAmount,
                               d.TotalItems, d.CreatedAtUtc, d.CashierId })
            .ToListAsync();
        return Ok(held);
    }

    [HttpGet("held/{id:guid}")]
    [Api.Security.Permission("sales.held-bills", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> HeldBill(Guid id)
    {
        // A posted, cancelled or other-branch bill returns 404 here.
        var doc = await _db.SalesDocuments.AsNoTracking()
            .Include(x => x.Lines).Include(x => x.Tenders)
            .FirstOrDefaultAsync(x => x.Id == id && x.Status == DocumentStatus.Draft && x.BranchId == Branch);
        return doc is null ? NotFound() : Ok(doc);
    }

    /// <summary>
    /// Discard a held bill. Marks it Cancelled (the number stays consumed — no gap),
    /// so it stops showing in Held Bills.
    /// </summary>
    [HttpDelete("held/{id:guid}")]
    [Api.Security.Permission("sales.held-bills", Domain.Security.PermissionAction.Create)]
    public async Task<IActionResult> DiscardHeld(Guid id)
    {
        // Loaded with tracking so the status change below is saved. The audit entry is written by
        // the same SaveChangesAsync call.
        var doc = await _db.SalesDocuments.FirstOrDefaultAsync(x => x.Id == id
            && x.Status == DocumentStatus.Draft && x.BranchId == Branch);
        if (doc is null) return NotFound();
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelReason = "Held bill discarded";
        _db.AuditLogs.Add(new Domain.Security.AuditLog
        {
            CompanyId = Company, BranchId = Branch, UserId = _ctx.UserId,
            AtUtc = DateTime.UtcNow, Action = "sales.held.discard",
            Entity = nameof(SalesDocument), EntityId = id,
        });
        await _db.SaveChangesAsync();
        return NoContent();
    }

    // ---- post the bill ----
    [HttpPost("sales")]
    [Api.Security.Permission("sales.pos", Domain.Security.PermissionAction.Create)]
    public async Task<IActionResult> Post(SaleRequest req)
    {
        // [Permission] already requires sales.pos; only an approver may post
        // with an override.
        var p = await Api.Security.PermissionCache.GetAsync(HttpContext.RequestServices,
            User.FindFirst("role")?.Value);
        // False when the role has no sales.pos entry or that entry lacks Approve.
        bool canOverride = p.TryGetValue("sales.pos", out var pos) && pos.Approve;

        try
        {
            // Throws if the context has no user. A PostingException becomes a 422 carrying its
            // message; any other exception propagates.
            var doc = await _posting.PostAsync(Company, Branch, _ctx.UserId!.Value, req, canOverride);
            return Ok(doc);
        }
        catch (PostingException ex)
        {
            return UnprocessableEntity(new { error = ex.Message });
        }
    }

    // ---- fetch a past bill for reprint ----
    [HttpGet("sales/{id:guid}")]
    [Api.Security.Permission("sales.register", Domain.Security.PermissionAction.View)]
    public async Task<IActionResult> Get(Guid id)
    {
        // Unlike HeldBill, there is no status or branch filter, so any sales document id is
        // returned.
        var doc = await _db.SalesDocuments.AsNoTracking()
            .Include(x => x.Lines).Include(x => x.Tenders)
            .FirstOrDefaultAsync(x => x.Id == id);
        return doc is null ? NotFound() : Ok(doc);
    }
}
