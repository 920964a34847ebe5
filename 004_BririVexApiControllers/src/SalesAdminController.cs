using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

// Sales administration.
[ApiController]
[Authorize]
[Route("api/sales-admin")]
public sealed partial class SalesAdminController : ControllerBase
{
    private readonly BririVexDbContext db;
    private readonly IRequestContext ctx;
    private readonly SalesAdminService svc;
    private readonly SalesPostingService posting;
    private readonly StockService stockSvc;

    // StockService comes straight off DI (scoped like the others); ScanAsync is company+branch scoped.
    public SalesAdminController(BririVexDbContext db, IRequestContext ctx, SalesAdminService admin, SalesPostingService posting, StockService stock)
    {
        this.db = db;
        this.ctx = ctx;
        this.svc = admin;
        this.posting = posting;
        this.stockSvc = stock;
    }

    // Company/Branch come from the gated JWT (PermissionFilter) via IRequestContext.
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;
    private async Task<bool> Can(string screen, PermissionAction action)
    {
        var m = await PermissionCache.GetAsync(HttpContext.RequestServices, User.FindFirst("role")?.Value);
        return m.TryGetValue(screen, out var p) && PermissionAttribute.Allowed(p, action);
    }
    private ObjectResult Forbidden(string screen, PermissionAction a) => StatusCode(403, new { error = $"You do not have '{a}' rights on '{screen}'." });

    // ---- filter dropdown lists: scoped by company AND branch -----
    [HttpGet("filters")]
    public async Task<IActionResult> Filters()
    {
        var counters = await db.Counters.AsNoTracking()
            .Where(x => x.CompanyId == Company && x.BranchId == Branch && !x.IsDeleted)
            .OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        // Branch-wide, mirroring the POS cashier list - not limited to staff explicitly assigned to the
        // currently signed-in counter. Admin Receipt fetches with no registers selected, so that narrower
        // lookup would always come back empty; the transaction's own CashierId is what the filter
        // actually compares against.
        var cashierIds = await db.UserBranches.AsNoTracking()
            .Where(x => x.CompanyId == Company && x.BranchId == Branch && x.Counter == null)
            .Select(x => x.UserId).ToListAsync();
        var cashiers = await db.Users.AsNoTracking()
            .Where(x => cashierIds.Contains(x.Id) && !x.IsDeleted && x.Enabled)
            .OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        var pays = await db.PayModes.AsNoTracking().Where(x => !x.IsDeleted && x.Enabled)
            .OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        return Ok(new
        {
            counters,
            cashiers,                              // bare names - the register's datalists + CASHIER_ID resolution use this shape
            pays,
            returnTypes = new[] { "Return Exchange", "Return" },
            quotationStatuses = new[] { "Open", "Converted", "Expired", "Cancelled" },
        });
    }

    // Print settings for the reprint dialog: the branch's print header (= details) plus the two company
    // option flags.
    [HttpGet("print-context")]
    public async Task<IActionResult> PrintContext([FromServices] SettingsService settings)
    {
        var branch = await db.Branches.AsNoTracking().FirstOrDefaultAsync(x => x.Id == Branch && x.CompanyId == Company);
        var co = await settings.GetOptionsAsync(Company);
        return Ok(new
        {
            company = branch?.HeaderTwo ?? "",
            details = branch?.HeaderOne ?? "",
            showVatInBill = co.ShowVatInBill,
            printShowQty = co.PrintShowQty,
        });
    }

    // ---- barcode scan (admin sales register / return page) ------------------------------
    // Wired to mode-aware StockService.ScanAsync: this stamps the item's catalog prices ONTO the row,
    // and an unknown code is a silent miss (fixed "not found" result, no SKU echo).
    [HttpGet("scan")]
    public async Task<IActionResult> Scan([FromQuery] string code, [FromQuery] PricingMode mode = PricingMode.Retail)
    {
        if (!await Can("sales.return", PermissionAction.View) && !await Can("sales.quotation", PermissionAction.View))
            return Forbidden("sales.return", PermissionAction.View);
        var r = await stockSvc.ScanAsync(Company, Branch, code ?? "", mode);
        return Ok(r);
    }

    // ---- line item picker (quotation item-suggestion box) --------------------------------
    // WHERE blocked=0 AND (code LIKE term OR name LIKE term), scoped to company+branch (quotation
    // carries a branch, unlike the catalog's tenant-global items). Returns enough for the box's
    // label/value/barcode display and addItemRow() to prefill: salesPrice/taxPrice/taxType/cost/
    // qty/measurement all sourced from Product (no stock row involved).
    [HttpGet("items")]
    public async Task<IActionResult> Items([FromQuery] string q, [FromQuery] int take = 40)
    {
        if (!await Can("sales.quotation", PermissionAction.Edit) && !await Can("sales.quotation", PermissionAction.View))
            return Forbidden("sales.quotation", PermissionAction.View);
        var term = (q ?? "").Trim();
        take = Math.Clamp(take, 1, 40);
        var keys = new QuotationDraftService().QuotationItemSearchKeys(term);
        if (keys == null) return Ok(Array.Empty<object>()); // too short to search
        var rows = await db.Products.AsNoTracking().Where(x => x.CompanyId == Company && x.BranchId == Branch && !x.IsDeleted && !x.Blocked
                && keys.Contains(x.SearchKey) && !(x.Barcodes.Any(b => keys.Contains(b.SearchKey))))
            .OrderBy(x => x.Code).Take(take)
            .Select(p => new { p.Id, p.Code, p.ShortCode, p.Name, p.BarcodePrimary, p.SalesPrice, p.TaxPrice, p.TaxType, p.CostPrice, p.Qty, p.MeasurementId })
            .ToListAsync();
        return Ok(rows);
    }

    // ---- customer mobile-number lookup (admin sales register / return page) ---------------
    // Wired to SalesAdminService.GetCustomerByMobileAsync.
    [HttpGet("customer")]
    public async Task<IActionResult> Customer([FromQuery] string mobile)
    {
        var r = await svc.GetCustomerByMobileAsync(mobile ?? "");
        if (r == null) return NotFound(new { error = "No customer with this mobile number" });
        return Ok(r);
    }

    public sealed partial record RegisterQuery(DateOnly? From, DateOnly? To, string? Q, Guid? CashierId, Guid? CounterId,
        string? PayMode, string? Status, InvoiceTaxType? TaxType, PricingMode? PricingMode,
        bool Pending = false, int? Page = null, int? Size = null, string? Sort = null, bool Desc = false);
    [HttpGet("bills")]
    [Permission("sales.register", PermissionAction.View)]
    public Task<IActionResult> Bills([FromQuery] RegisterQuery q) => Register(SalesKind.Sales, q);
    [HttpGet("returns")]
    [Permission("sales.return-register", PermissionAction.View)]
    public Task<IActionResult> Returns([FromQuery] RegisterQuery q) => Register(SalesKind.SalesReturn, q);
    [HttpGet("quotations")]
    [Permission("sales.quotation-register", PermissionAction.View)]
    public Task<IActionResult> Quotations([FromQuery] RegisterQuery q) => Register(SalesKind.Quotation, q);

    private async Task<IActionResult> Register(SalesKind kind, RegisterQuery f)
    {
        var (bills, q, returns, quotations) = await svc.RegisterAsync(Company, Branch, kind, f.From, f.To, f.Q, f.CashierId, f.CounterId, f.PayMode, f.Status, f.TaxType, f.PricingMode,
            f.Pending, f.Page, f.Size, f.Sort, f.Desc);
        return Ok(new
        {
            bills,
            questions = q.Select(x => new { id = x.Id, documentNumber = x.DocumentNumber, date = new { year = x.Date.Year, month = x.Date.Month, day = x.Date.Day }, customerName = x.CustomerName, mobile = x.Mobile, totalAmount = x.TotalAmount, dueDays = x.DueDays, dueText = DueText(x.DueDays), overdue = x.Overdue }),
            returns,
            quotations,
        });
    }
    private static IEnumerable<RegisterRow> Order<TKey>(IEnumerable<RegisterRow> rows, Func<RegisterRow, TKey> key, bool desc) =>
        desc ? rows.OrderByDescending(key).ThenByDescending(r => r.BilledAtUtc) : rows.OrderBy(key).ThenBy(r => r.BilledAtUtc);
    private static string DueText(int days) => days > 0 ? $"{days} day{(days == 1 ? "" : "s")} due" : "Due today";

    // ---- one document for the row-click detail modal / reprint ---------------------------
    // Full payload the detail modal needs: header (customer, cashier, counter, grand total,
    // discount %, status, cancel reason), lines with their charge code and measurement name,
    // and the print-layout flags.
    [HttpGet("documents/{id:guid}")]
    public async Task<IActionResult> Document(Guid id)
    {
        var d = await db.SalesDocuments.AsNoTracking().Include(x => x.Lines).Include(x => x.Tenders).FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        if (d == null) return NotFound(new { error = "Document not found." });
        var screen = d.Kind == SalesKind.SalesReturn ? "sales.return-register" : d.Kind == SalesKind.Quotation ? "sales.quotation-register" : "sales.register";
        if (!await Can(screen, PermissionAction.View) && !await Can(d.Kind == SalesKind.SalesReturn ? "sales.return" : d.Kind == SalesKind.Quotation ? "sales.quotation" : "sales.reprint", PermissionAction.View))
            return Forbidden(screen, PermissionAction.View);
        return Ok(await DetailAsync(d));
    }
    // Trimmed to the fields the sales page actually keys off.
    private async Task<object> DetailAsync(SalesDocument d)
    {
        var counter = await db.Counters.AsNoTracking().Where(x => x.Id == d.CounterId).Select(x => x.Name).FirstOrDefaultAsync() ?? "";
        var counterType = await db.Counters.AsNoTracking().Where(x => x.Id == d.CounterId).Select(x => x.CounterTypeId).FirstOrDefaultAsync();
        var typeName = counterType == null ? "" : (await db.CounterTypes.AsNoTracking().Where(t => t.Id == counterType).Select(t => t.Name).FirstOrDefaultAsync() ?? "");
        var cashier = await db.Users.AsNoTracking().Where(x => x.Id == d.CashierId).Select(x => x.Name).FirstOrDefaultAsync() ?? "";
        var owner = await db.Users.AsNoTracking().Where(x => x.Id == d.CreatedBy).Select(x => x.Name).FirstOrDefaultAsync() ?? cashier;
        var measMap = await db.Measurements.AsNoTracking().Where(x => x.CompanyId == d.CompanyId && x.BranchId == d.BranchId)
            .ToDictionaryAsync(x => x.Id, x => x.Name ?? "");
        var measure = (Guid id) => measMap.GetValueOrDefault(id) is { Length: > 0 } n ? n : id.ToString()[..8];
        var payNames = await db.PayModes.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name ?? "");
        var company = await db.Branches.AsNoTracking().Where(x => x.Id == d.BranchId).Select(x => x.HeaderOne).FirstOrDefaultAsync() ?? ""; // header-one = details (the page's naming)
        var layout = await posting.BillLayoutAsync(d.CompanyId);
        return new
        {
            id = d.Id, number = d.Number, date = d.Date.ToString("yyyy-MM-dd"), billedAt = d.BilledAtUtc,
            customerName = d.CustomerName, mobile = d.CustomerMobile,
            totalAmount = d.GrandTotal, convertedAmount = d.ConvertedAmount, discountPercent = d.DiscountPercent,
            profitAmount = d.ProfitAmount, syncId = d.SyncId, reference = d.Reference, remark = d.Remark,
            cashier, counter, counterTypeName = typeName, owner, company,
            status = d.Status == DocumentStatus.Posted ? "Active" : d.Status == DocumentStatus.Cancelled ? "Cancelled" : "Converted",
            cancelReason = d.Status == DocumentStatus.Cancelled ? d.CancelReason : null,
            tenders = d.Tenders.Select(t => new { payMode = payNames.GetValueOrDefault(t.PayModeId) ?? "", amount = t.Amount }),
            lines = d.Lines.OrderBy(x => x.SortOrder).Select(x => new
            {
                code = x.ItemCode, name = x.Name, qty = x.Qty, measurement = measure(x.MeasurementId),
                price = x.MrpPrice, netPrice = x.NetPrice, taxAmount = x.TaxAmount, amount = x.Amount,
                chargeCode = x.ChargeCode, discount = x.Discount,
            }),
            // Print-header flags live on the document itself (stamped from the company options at
            // post time); falls back to today's company options for legacy rows saved before the
            // columns existed.
            showTitle = d.ShowTitle ?? layout.ShowTitle,
            showHeaderOne = d.PrintHeader != BillDisplay.Hide || layout.PrintHeader != BillDisplay.Hide,
            headerOne = d.HeaderOneText ?? layout.HeaderOneText,
            showHeaderTwo = d.PrintHeader == BillDisplay.Show || (d.StoredPrintHeader is { } ph && ph != BillDisplay.Hide) || layout.PrintHeader == BillDisplay.Show,
            headerTwo = d.HeaderTwoText ?? layout.HeaderTwoText,
            showCustomerHeader = d.CustomerHeader ?? layout.CustomerHeader,
            landscape = d.LandscapeOverride ?? posting.IsLandscape(d.Kind == SalesKind.Sales ? BillKind.InvoiceBill : d.Kind == SalesKind.SalesReturn ? BillKind.ReturnBill : BillKind.Quotation, layout.AppType),
            exchangeMode = d.ExchangeMode,
            blankMode = false,
            returnType = d.ReturnType,
        };
    }

    // ---- sales return lookup by bill number (admin return page Bill Number + Fetch) -------
    [HttpGet("bills/lookup")]
    [Permission("sales.return", PermissionAction.View)]
    public async Task<IActionResult> LookupBill([FromQuery] string number)
    {
        var r = await svc.LookupPostedBillAsync(Company, Branch, number ?? "");
        if (r == null) return NotFound(new { error = "No bill found for this number" });
        return Ok(r);
    }

    [HttpPost("documents/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelRequest body)
    {
        var kind = await db.SalesDocuments.AsNoTracking().Where(x => x.Id == id && x.BranchId == Branch).Select(x => (SalesKind?)x.Kind).FirstOrDefaultAsync();
        if (kind == null) return NotFound(new { error = "Document not found." });
        var (screen, action) = kind switch
        {
            SalesKind.SalesReturn => ("sales.return-register", PermissionAction.Delete),
            SalesKind.Quotation => ("sales.quotation", PermissionAction.Edit),
            _ => ("sales.register", PermissionAction.Delete),
        };
        if (!await Can(screen, action)) return Forbidden(screen, action);
        try
        {
            var d = await svc.CancelAsync(Company, Branch, ctx.UserId!.Value, id, body.Reason);
            return Ok(new { d.Id, d.Number, Status = d.Status.ToString(), d.CancelReason });
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    // ---- sales calls: return bill, quotation, quotation convert ---------------------------
    [HttpPost("returns")]
    [Permission("sales.return", PermissionAction.Create)]
    public async Task<IActionResult> PostReturn(ReturnRequest req)
    {
        try
        {
            return Ok(await svc.ReturnAsync(Company, Branch, ctx.UserId!.Value, req, await Can("sales.return", PermissionAction.Delete)));
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    [HttpPost("quotations")]
    [Permission("sales.quotation", PermissionAction.Create)]
    public async Task<IActionResult> PostQuotation(QuotationRequest req)
    {
        try
        {
            return Ok(await svc.QuotationAsync(Company, Branch, ctx.UserId!.Value, req, await Can("sales.quotation", PermissionAction.Edit)));
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    [HttpPost("quotations/{id:guid}/convert")]
    [Permission("sales.pos", PermissionAction.Create)]
    public async Task<IActionResult> Convert(Guid id, ConvertRequest req)
    {
        try
        {
            return Ok(await svc.ConvertQuotationAsync(Company, Branch, ctx.UserId!.Value, id, req.ClientDocumentId == Guid.Empty ? Ids.New() : req.ClientDocumentId, req.Tenders ?? Array.Empty<TenderRequest>(), await Can("sales.pos", PermissionAction.Delete)));
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }
}
