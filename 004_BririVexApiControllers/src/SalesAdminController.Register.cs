/*
 * Builds a branch's sales register for one document kind and a date range. An EF Core query
 * narrows posted and cancelled documents by the supplied filters and loads the matches. Tenders,
 * open-bill balances, quotation terms and return totals then come from separate batched queries
 * keyed by the same document-id subquery. Each document is projected in memory into a row with pay
 * state, GST split, outstanding, profit and quotation state, and row-level filters run after that
 * projection. Without a page number the whole list is returned; with one, rows are sorted, totals
 * are taken over every filtered row, and one page is returned.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Organization;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// Read-only administration of the sales register.
/// </summary>
public sealed partial class SalesAdminController : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] SalesKind kind, [FromQuery] RegisterQuery f)
    {
        // From defaults to today and To defaults to From, so giving only From, or no dates at all,
        // covers exactly one day.
        DateOnly from = f.From ?? DateOnly.FromDateTime(DateTime.Today), to = f.To ?? from;
        if (to < from) return BadRequest(new { error = "'To' date is before 'From' date." });
        // Later Where calls narrow this same query, and ids reuses it, so every lookup below
        // matches exactly the listed documents.
        IQueryable<SalesDocument> docs = db.SalesDocuments.AsNoTracking().Where(d => d.BranchId == Branch && d.Kind == kind
            && d.Date >= from && d.Date <= to
            && (d.Status == DocumentStatus.Posted || d.Status == DocumentStatus.Cancelled));
        // Status ternary: only Posted/Cancelled filter; any other value leaves all docs.
        if (f.Status == "Posted") docs = docs.Where(d => d.Status == DocumentStatus.Posted);
        else if (f.Status == "Cancelled") docs = docs.Where(d => d.Status == DocumentStatus.Cancelled);
        // Each optional filter applies only when its value was supplied; CounterId is matched
        // against the document's NodeId.
        if (f.CashierId is { } cs) docs = docs.Where(d => d.CashierId == cs);
        if (f.CounterId is { } cn) docs = docs.Where(d => d.NodeId == cn);
        if (f.TaxType is { } tt) docs = docs.Where(d => d.TaxType == tt);
        if (f.PricingMode is { } pm) docs = docs.Where(d => d.PricingMode == pm);
        if (!string.IsNullOrWhiteSpace(f.Q))
        {
            // The search text is trimmed, LIKE-escaped with backslash as the escape character, and
            // wrapped in % so it matches anywhere in the number, customer name or mobile; the
            // nullable columns are null-checked before matching.
            string like = "%" + PortableQueries.LikeEscape(f.Q.Trim()) + "%";
            docs = docs.Where(d => EF.Functions.Like(d.Number, like, "\\")
                || (d.CustomerName != null && EF.Functions.Like(d.CustomerName, like, "\\"))
                || (d.CustomerMobile != null && EF.Functions.Like(d.CustomerMobile, like, "\\")));
        }
        // Rows are loaded in date order, then billing-time order, and this order is kept when no
        // known sort key is given.
        List<SalesDocument> all = await docs.OrderBy(d => d.Date).ThenBy(d => d.BilledAtUtc).ToListAsync();

        // Batched tender split.
        IQueryable<Guid> ids = docs.Select(d => d.Id);
        // Because ids stays an IQueryable, Contains runs as a server-side subquery; tenders are
        // grouped per document, so a document without tenders has no entry.
        var tenders = (await db.Tenders.AsNoTracking().Where(t => ids.Contains(t.DocumentId))
            .Select(t => new { t.DocumentId, t.Type, t.Amount, t.Reference })
            .ToListAsync()).ToLookup(t => t.DocumentId);
        // user + counter name lookups.
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName);
        // User and node names are loaded as id-to-name maps, and an id missing from a map falls
        // back to an empty string.
        var nodes = await db.Nodes.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Code);
        // Each document's open balance is the sum of Amount minus Settled over its bills; for
        // example, bills of 500 settled 200 and 300 settled 0 give 600.
        var open = (await db.OpenBills.AsNoTracking().Where(b => b.DocumentId != null && ids.Contains(b.DocumentId!.Value))
            .ToListAsync()).GroupBy(b => b.DocumentId!.Value)
            .ToDictionary(g => g.Key, g => g.Sum(b => b.Amount - b.Settled));
        // Terms are fetched only when listing quotations; for other kinds the map is empty, so
        // every lookup misses.
        Dictionary<Guid, QuotationTerms> terms = kind == SalesKind.Quotation
            ? await db.QuotationTerms.AsNoTracking().Where(t => ids.Contains(t.DocumentId))
                .ToDictionaryAsync(t => t.DocumentId)
            : [];
        // For invoice lists, the net amounts of posted sales returns that reference each listed
        // document are summed; for example, returns of 100 and 50 give 150.
        Dictionary<Guid, decimal> returned = kind == SalesKind.Sales
            ? (await db.SalesDocuments.AsNoTracking().Where(d => d.Kind == SalesKind.SalesReturn
                && d.Status == DocumentStatus.Posted && d.ReferenceDocumentId != null
                && ids.Contains(d.ReferenceDocumentId!.Value))
                .Select(d => new { d.ReferenceDocumentId, d.NetAmount }).ToListAsync())
              .GroupBy(x => x.ReferenceDocumentId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.NetAmount))
            : [];
        // Today is read once, so every row's expiry check uses the same day.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);

        var rows = all.Select(d =>
        {
            // A quotation whose terms are expired and unconverted counts as unpaid; otherwise paid
            // is the sum of its tenders, or 0 if it has none.
            decimal paid = terms.TryGetValue(d.Id, out var t0) && t0.ValidUntil < today && t0.ConvertedInvoiceId == null ? 0m
                : tenders.Contains(d.Id) ? tenders[d.Id].Sum(t => t.Amount) : 0m;
            // The tender text lists each tender as type and amount, separated by commas, for
            // example "Cash 300, Card 200".
            StringBuilder tender = new(tenders.Contains(d.Id)
                ? string.Join(", ", tenders[d.Id].Select(t => $"{t.Type} {t.Amount}".Trim())) : "");
            decimal returnedAmt = returned.GetValueOrDefault(d.Id);
            QuotationTerms? tr = d.Kind == SalesKind.Quotation && terms.TryGetValue(d.Id, out var qt) ? qt : null;
            // The converted invoice is looked up only among documents in this same loaded list.
            SalesDocument? inv = tr?.ConvertedInvoiceId != null
                ? all.FirstOrDefault(i => i.Id == tr.ConvertedInvoiceId) : null;
            // Pay state is Due when nothing is paid, Paid when paid reaches net, and Partial
            // otherwise. The GST columns are the document's own. Outstanding is counted only for
            // posted invoices and never drops below 0. A quotation's balance is its open-bill sum,
            // or its full net when it has no bills; any other document's is its open-bill sum. The
            // converted invoice number falls back to the one stamped on the quotation's terms.
            return new RegisterRow(d.Id, d.Number, d.Date, d.BilledAtUtc, d.Status.ToString(),
                d.TaxType == InvoiceTaxType.IGST ? "IGST" : "CGST+SGST",
                d.PricingMode.ToString(), d.CustomerId,
                d.CustomerName, d.CustomerMobile,
                users.GetValueOrDefault(d.CashierId, ""), nodes.GetValueOrDefault(d.NodeId, ""),
                d.TaxableAmount, d.CgstAmount, d.SgstAmount, d.IgstAmount, d.CessAmount,
                d.CgstAmount + d.SgstAmount + d.IgstAmount + d.CessAmount, d.NetAmount, paid,
                d.Kind == SalesKind.Quotation ? (open.TryGetValue(d.Id, out var b) ? b : d.NetAmount) : open.GetValueOrDefault(d.Id),
                d.Status == DocumentStatus.Posted
                    ? (d.Kind == SalesKind.Sales ? Math.Max(0m, d.NetAmount - paid) : 0m) : 0m,
                tender.ToString(), paid == 0m ? "Due" : paid >= d.NetAmount ? "Paid" : "Partial",
                d.TotalItems, d.TotalQty, d.Profit, d.CancelReason, d.ReferenceNumber, d.Remarks,
                returnedAmt, tr?.ValidUntil, inv?.Number ?? tr?.ConvertedInvoiceNo, tr?.ConvertedInvoiceId);
        }).ToList();

        // "pay=Partial/Due/Paid" re-derives each row's pay status.
        if (!string.IsNullOrWhiteSpace(f.PayMode))
            rows = rows.Where(r => r.PayStatus.Replace(" ", "").Equals(f.PayMode, StringComparison.OrdinalIgnoreCase)).ToList();
        // pending → invoices only, posted and not fully paid (net minus tenders).
        if (f.Pending) rows = rows.Where(r => r.Outstanding > 0 && r.Status == "Posted").ToList();

        // Page null → un-paged list.
        if (f.Page is not { } page) return Ok(rows);

        // Sorting happens only in paged mode. An unknown or empty key keeps load order, reversed
        // when Desc is set, and null keys are replaced so that they sort together.
        IEnumerable<RegisterRow> ordered = (f.Sort ?? "").ToLowerInvariant() switch
        {
            "number" => Order(rows, r => r.Number, f.Desc),
            "billedatutc" => Order(rows, r => r.BilledAtUtc, f.Desc),
            "cashier" => Order(rows, r => r.Cashier, f.Desc),
            "counter" => Order(rows, r => r.Counter, f.Desc),
            "customername" => Order(rows, r => r.CustomerName ?? "", f.Desc),
            "customermobile" => Order(rows, r => r.CustomerMobile ?? "", f.Desc),
            "paystatus" => Order(rows, r => r.PayStatus, f.Desc),
            "paymodes" => Order(rows, r => r.PayModes, f.Desc),
            "taxtype" => Order(rows, r => r.TaxType, f.Desc),
            "pricingmode" => Order(rows, r => r.PricingMode, f.Desc),
            "referencenumber" => Order(rows, r => r.ReferenceNumber ?? "", f.Desc),
            "taxableamount" => Order(rows, r => r.TaxableAmount, f.Desc),
            "igstamount" => Order(rows, r => r.IgstAmount, f.Desc),
            "cgstamount" => Order(rows, r => r.CgstAmount, f.Desc),
            "sgstamount" => Order(rows, r => r.SgstAmount, f.Desc),
            "netamount" => Order(rows, r => r.NetAmount, f.Desc),
            "paid" => Order(rows, r => r.Paid, f.Desc),
            "outstanding" => Order(rows, r => r.Outstanding, f.Desc),
            "returned" => Order(rows, r => r.Returned, f.Desc),
            "profit" => Order(rows, r => r.Profit, f.Desc),
            "validuntil" => Order(rows, r => r.ValidUntil ?? DateOnly.MaxValue, f.Desc),
            "convertedinvoiceno" => Order(rows, r => r.ConvertedInvoiceNo ?? "", f.Desc),
            "cancelreason" => Order(rows, r => r.CancelReason ?? "", f.Desc),
            _ => f.Desc ? rows.AsEnumerable().Reverse() : rows,
        };
        int p = Paging.Page(f.Page), size = Paging.Size(f.Size);
        // Posted rows drive the counts; the cancelled count is the remainder, so 12 rows with 10
        // posted give 2.
        var posted = rows.Where(r => r.Status == "Posted").ToList();
        var paging = new Dictionary<string, int>
        {
            ["count"] = posted.Count, ["cancelled"] = rows.Count - posted.Count,
            ["converted"] = posted.Count(r => r.ConvertedInvoiceNo != null),
        };
        // Keys such as net sum only posted rows, while column keys such as netAmount sum every
        // filtered row, cancelled included; none of these totals is limited to the returned page.
        var kpi = new Dictionary<string, decimal>
        {
            ["net"] = posted.Sum(r => r.NetAmount), ["taxable"] = posted.Sum(r => r.TaxableAmount),
            ["tax"] = posted.Sum(r => r.Tax), ["paidPosted"] = posted.Sum(r => r.Paid),
            ["pending"] = posted.Sum(r => r.Outstanding), ["credit"] = posted.Sum(r => r.BalanceDue),
            ["taxableAmount"] = rows.Sum(r => r.TaxableAmount), ["igstAmount"] = rows.Sum(r => r.IgstAmount),
            ["cgstAmount"] = rows.Sum(r => r.CgstAmount), ["sgstAmount"] = rows.Sum(r => r.SgstAmount),
            ["netAmount"] = rows.Sum(r => r.NetAmount), ["paid"] = rows.Sum(r => r.Paid),
            ["outstanding"] = rows.Sum(r => r.Outstanding), ["returned"] = rows.Sum(r => r.Returned),
            ["profit"] = rows.Sum(r => r.Profit),
        };
        // The page is cut from the sorted sequence, but the total count is every filtered row,
        // including cancelled ones.
        return Ok(new PageResult<RegisterRow>(Paging.PageOf(ordered, p, size).ToList(), rows.Count, p, size, paging, kpi));
    }

    /// <summary>
    /// Query surface for the register.
    /// </summary>
    public sealed class RegisterQuery
    {
        public DateOnly? From { get; init; }
        public DateOnly? To { get; init; }
        public string? Status { get; init; }
        public Guid? CashierId { get; init; }
        public Guid? CounterId { get; init; }
        public InvoiceTaxType? TaxType { get; init; }
        public PricingMode? PricingMode { get; init; }
        public string? Q { get; init; }
        /// <summary>
        /// Bound from the query key pay and compared with each row's pay state, ignoring case and
        /// spaces.
        /// </summary>
        [FromQuery(Name = "pay")] public string? PayMode { get; init; }
        /// <summary>
        /// When true, only posted rows with outstanding above zero are kept.
        /// </summary>
        public bool Pending { get; init; }
        public string? Sort { get; init; }
        public bool Desc { get; init; }
        /// <summary>
        /// Null returns the whole filtered list in load order without totals; any value switches
        /// the response to sorted, paged output.
        /// </summary>
        public int? Page { get; init; }
        public int? Size { get; init; }
    }
}
