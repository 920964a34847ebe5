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
        var counters = await db.Nodes.AsNoTracking()
            .Where(x => x.CompanyId == Company && x.BranchId == Branch && !x.IsDeleted)
            .OrderBy(x => x.Name).Select(x => x.Name).ToListAsync();
        // Branch-wide, mirroring the POS cashier list - not limited to staff explicitly assigned to the
        // currently signed-in counter. Admin Receipt fetches with no registers selected, so that narrower
        // lookup would always come back empty; the transaction's own CashierId is what the filter
        // actually compares against.
        // A user with no branches listed works at every branch.
        var cashierIds = (await db.Users.AsNoTracking().ToListAsync())
            .Where(x => x.BranchIds.Count == 0 || x.BranchIds.Contains(Branch))
            .Select(x => x.Id).ToList();
        var cashiers = await db.Users.AsNoTracking()
            .Where(x => cashierIds.Contains(x.Id) && !x.IsDeleted && x.IsActive)
            .OrderBy(x => x.FullName).Select(x => x.FullName).ToListAsync();
        var pays = Enum.GetNames<TenderType>().Order().ToList();
        return Ok(new
        {
            counters,
            cashiers,                              // bare names - the register's datalists + CASHIER_ID resolution use this shape
            pays,
            returnTypes = new[] { "Return Exchange", "Return" },
            quotationStatuses = new[] { "Open", "Converted", "Expired", "Cancelled" },
        });
    }

    // Print settings for the reprint dialog: the company's print header (= details) plus the two company
    // option flags.
    [HttpGet("print-context")]
    public async Task<IActionResult> PrintContext([FromServices] SettingsService settings)
    {
        var layout = await posting.BillLayoutAsync(Company);
        var co = await settings.GetOptionsAsync(Company);
        return Ok(new
        {
            company = layout.HeaderTwoText ?? "",
            details = layout.HeaderOneText ?? "",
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
    // Active items whose code or barcode equals a search key or whose name holds the term. Returns
    // enough for the box's label/value/barcode display and addItemRow() to prefill: sale price/MRP/
    // tax-inclusive flag/cost/unit all sourced from the item (no stock row involved).
    [HttpGet("items")]
    public async Task<IActionResult> Items([FromQuery] string q, [FromQuery] int take = 40)
    {
        if (!await Can("sales.quotation", PermissionAction.Edit) && !await Can("sales.quotation", PermissionAction.View))
            return Forbidden("sales.quotation", PermissionAction.View);
        var term = (q ?? "").Trim();
        take = Math.Clamp(take, 1, 40);
        var keys = new QuotationDraftService().QuotationItemSearchKeys(term);
        if (keys == null) return Ok(Array.Empty<object>()); // too short to search
        var rows = await db.Items.AsNoTracking().Where(x => x.IsActive
                && (keys.Contains(x.Code) || x.Barcodes.Any(b => keys.Contains(b.Barcode)) || EF.Functions.Like(x.Name, "%" + PortableQueries.LikeEscape(term) + "%", "\\")))
            .OrderBy(x => x.Code).Take(take)
            .Select(p => new { p.Id, p.Code, p.ShortName, p.Name, Barcode = p.Barcodes.Select(b => b.Barcode).FirstOrDefault(), p.SalePrice, p.Mrp, p.PriceIncludesTax, p.LandingCost, p.UnitId })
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

    // The query binds without a prefix; a parameter named q would take the search key "q" as its prefix.
    [HttpGet("bills")]
    [Permission("sales.register", PermissionAction.View)]
    public Task<IActionResult> Bills([FromQuery] RegisterQuery f) => Register(SalesKind.Sales, f);
    [HttpGet("returns")]
    [Permission("sales.return-register", PermissionAction.View)]
    public Task<IActionResult> Returns([FromQuery] RegisterQuery f) => Register(SalesKind.SalesReturn, f);
    [HttpGet("quotations")]
    [Permission("sales.quotation-register", PermissionAction.View)]
    public Task<IActionResult> Quotations([FromQuery] RegisterQuery f) => Register(SalesKind.Quotation, f);

    // The register itself is List (SalesAdminController.Register): filters, paging and totals for one document kind.
    private Task<IActionResult> Register(SalesKind kind, RegisterQuery f) => List(kind, f);
    private static IEnumerable<RegisterRow> Order<TKey>(IEnumerable<RegisterRow> rows, Func<RegisterRow, TKey> key, bool desc) =>
        desc ? rows.OrderByDescending(key).ThenByDescending(r => r.BilledAtUtc) : rows.OrderBy(key).ThenBy(r => r.BilledAtUtc);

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
        var counter = await db.Nodes.AsNoTracking().Where(x => x.Id == d.NodeId).Select(x => x.Name).FirstOrDefaultAsync() ?? "";
        var counterType = await db.Nodes.AsNoTracking().Where(x => x.Id == d.NodeId).Select(x => x.Kind.ToString()).FirstOrDefaultAsync() ?? "";
        var cashier = await db.Users.AsNoTracking().Where(x => x.Id == d.CashierId).Select(x => x.FullName).FirstOrDefaultAsync() ?? "";
        var owner = await db.Users.AsNoTracking().Where(x => x.Id == d.CreatedBy).Select(x => x.FullName).FirstOrDefaultAsync() ?? cashier;
        var measMap = await db.Units.AsNoTracking().Where(x => x.CompanyId == d.CompanyId)
            .ToDictionaryAsync(x => x.Code, x => x.Name ?? "");
        var measure = (string code) => measMap.GetValueOrDefault(code) is { Length: > 0 } n ? n : code;
        var layout = await posting.BillLayoutAsync(d.CompanyId);
        var company = layout.HeaderOneText ?? ""; // header-one = details (the page's naming)
        // A return paid back as a credit note is an exchange: the credit goes on a later bill.
        var exchange = d.Kind == SalesKind.SalesReturn && d.Tenders.Any(t => t.Type == TenderType.CreditNote);
        return new
        {
            id = d.Id, number = d.Number, date = d.Date.ToString("yyyy-MM-dd"), billedAt = d.BilledAtUtc,
            customerName = d.CustomerName, mobile = d.CustomerMobile,
            totalAmount = d.NetAmount, convertedAmount = exchange ? await svc.CreditNoteUsedAsync(d.Id) : 0m,
            discountPercent = d.GrossAmount == 0 ? 0 : Math.Round((d.ItemDiscount + d.BillDiscount) * 100 / d.GrossAmount, 2),
            profitAmount = d.Profit, syncId = d.Version, reference = d.ReferenceNumber, remark = d.Remarks,
            cashier, counter, counterTypeName = counterType, owner, company,
            status = d.Status == DocumentStatus.Posted ? "Active" : d.Status == DocumentStatus.Cancelled ? "Cancelled" : "Converted",
            cancelReason = d.Status == DocumentStatus.Cancelled ? d.CancelReason : null,
            tenders = d.Tenders.Select(t => new { payMode = t.Type.ToString(), amount = t.Amount }),
            lines = d.Lines.OrderBy(x => x.LineNo).Select(x => new
            {
                code = x.ItemCode, name = x.ItemName, qty = x.Qty, measurement = measure(x.UnitCode),
                price = x.Mrp, netPrice = x.Price, taxAmount = x.CgstAmount + x.SgstAmount + x.IgstAmount + x.CessAmount, amount = x.NetAmount,
                chargeCode = x.HsnCode, discount = x.DiscountAmount,
            }),
            // Print-header flags come from the company's bill layout (its print settings today).
            showTitle = layout.ShowTitle,
            showHeaderOne = layout.PrintHeader != BillDisplay.Hide,
            headerOne = layout.HeaderOneText,
            showHeaderTwo = layout.PrintHeader == BillDisplay.Show,
            headerTwo = layout.HeaderTwoText,
            showCustomerHeader = layout.CustomerHeader,
            landscape = posting.IsLandscape(d.Kind == SalesKind.Sales ? BillKind.InvoiceBill : d.Kind == SalesKind.SalesReturn ? BillKind.ReturnBill : BillKind.Quotation, layout.AppType),
            exchangeMode = exchange,
            blankMode = false,
            returnType = d.Kind != SalesKind.SalesReturn ? null : exchange ? "Return Exchange" : "Return",
        };
    }

    // ---- sales return lookup by bill number (admin return page Bill Number + Fetch) -------
    [HttpGet("bills/lookup")]
    [Permission("sales.return", PermissionAction.View)]
    public async Task<IActionResult> LookupBill([FromQuery] string number)
    {
        var r = await svc.LookupPostedBillAsync(Company, Branch, number ?? "");
        if (r == null) return NotFound(new { error = "No bill found for this number" });
        return Ok(await ToOperationDetailDto(r));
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
