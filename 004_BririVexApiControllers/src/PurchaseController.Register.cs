/*
 * Builds the purchase register for one document kind in the current branch. After a permission
 * check it composes a filtered query and projects the matching documents into memory. Further
 * queries then fetch the numbers of the documents they refer to, the open-bill balances and, for
 * purchase orders only, the purchases raised from them. These are merged into response rows, which
 * are returned either as a plain list or, when a page is requested, with live and cancelled counts
 * and column totals.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers
{
    public sealed partial class PurchaseController : ControllerBase
    {
        /// <summary>
        /// GET /api/purchase — register list of one kind for the current branch.
        /// Paged (with status counts and column totals) when a page is given.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> List([FromQuery] PurchaseKind kind,
            [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
            [FromQuery] Guid? supplierId, [FromQuery] bool includeCancelled = false,
            [FromQuery] bool? taxInvoice = null,
            [FromQuery] string? search = null,
            [FromQuery] int? page = null, [FromQuery] int? size = null,
            [FromQuery] string? sort = null, [FromQuery] bool desc = false)
        {
            // View rights on either the register screen or the entry screen are enough, but a
            // denial always names the register screen.
            if (!await CanAny(PermissionAction.View, RegisterScreen(kind), EntryScreen(kind)))
                return Denied(RegisterScreen(kind), PermissionAction.View);

            // Branch and kind are always applied first, and every later filter only narrows this
            // query, which is also reused below as the id subquery.
            var q = db.PurchaseDocuments.AsNoTracking()
                .Where(d => d.BranchId == Branch && d.Kind == kind);
            // Both date bounds are inclusive, so from and to on the same day return that day's
            // documents.
            if (from.HasValue) q = q.Where(d => d.Date >= from.Value);
            if (to.HasValue) q = q.Where(d => d.Date <= to.Value);
            if (supplierId.HasValue) q = q.Where(d => d.SupplierId == supplierId.Value);
            // Cancelled documents are left out unless asked for, so the cancelled count below
            // stays zero by default.
            if (!includeCancelled) q = q.Where(d => d.Status != DocumentStatus.Cancelled);
            if (taxInvoice.HasValue) q = q.Where(d => d.IsTaxInvoice == taxInvoice.Value);
            if (!string.IsNullOrWhiteSpace(search))
            {
                // The trimmed search text is escaped, given backslash as the escape character in
                // the Like calls, and wrapped in wildcards so it matches anywhere in the number,
                // supplier name, supplier invoice number or GSTIN.
                var like = "%" + PortableQueries.LikeEscape(search.Trim()) + "%";
                q = q.Where(d => EF.Functions.Like(d.Number, like, "\\")
                               || (d.SupplierName != null && EF.Functions.Like(d.SupplierName, like, "\\"))
                               || (d.SupplierInvoiceNo != null && EF.Functions.Like(d.SupplierInvoiceNo, like, "\\"))
                               || (d.SupplierGstin != null && EF.Functions.Like(d.SupplierGstin, like, "\\")));
            }
            // Newest date first, and creation time breaks ties between documents of the same day.
            var ordered = q.OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc);

            // Project to a thin shape; paging is applied to the rows below.
            // The unpaged path (reports / print grids) keeps a capped safety valve.
            var projected = await (page.HasValue ? ordered : ordered.Take(5000))
                .Select(d => new
                {
                    d.Id, d.Number, d.Date, d.SupplierId, d.SupplierName,
                    d.SupplierGstin, d.SupplierInvoiceNo, d.SupplierInvoiceDate,
                    d.DueDate, d.Status, d.IsTaxInvoice, d.IsInterState,
                    d.TaxableAmount, d.CgstAmount, d.SgstAmount, d.IgstAmount, d.CessAmount,
                    d.FreightAmount, d.DiscountAmount, d.SpecialDiscount, d.RoundOff,
                    d.NetAmount, d.PaidAmount, d.ReferenceDocumentId, d.Remarks,
                    items = d.Lines.Count,
                })
                .ToListAsync();

            // Reference numbers: the document each listed one refers to.
            var ids = q.Select(d => d.Id);
            // Referenced ids come only from the rows already loaded, deduplicated. The lookup then
            // matches by id alone, with no branch or kind filter.
            var refIds = projected.Where(d => d.ReferenceDocumentId.HasValue)
                .Select(d => d.ReferenceDocumentId!.Value).Distinct().ToList();
            var refs = await db.PurchaseDocuments.AsNoTracking()
                .Where(d => refIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Number);

            // Open-bill balance per document (Amount − Settled), summed client-side.
            var balLines = await db.OpenBills.AsNoTracking()
                .Where(b => b.DocumentId != null && ids.Contains(b.DocumentId!.Value))
                .Select(b => new { DocId = b.DocumentId, b.Amount, b.Settled })
                .ToListAsync();
            // Balances are summed per document over its open bills: bills of 1000 with 400 settled
            // and 500 with none settled give 1100. Documents with no open bill show 0 below. The
            // bill query uses the filtered query as a subquery, without the 5000-row cap.
            var balance = balLines.GroupBy(b => b.DocId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount - x.Settled));

            // Converted: a PO → the purchases raised from it.
            Dictionary<Guid, string> converted;
            // Only purchase orders get this lookup. Cancelled purchases are ignored, and several
            // purchases from one order are joined as "P-1, P-2".
            if (kind == PurchaseKind.Order)
            {
                var pairs = await db.PurchaseDocuments.AsNoTracking()
                    .Where(d => d.Kind == PurchaseKind.Bill
                             && d.Status != DocumentStatus.Cancelled
                             && d.ReferenceDocumentId != null
                             && ids.Contains(d.ReferenceDocumentId!.Value))
                    .Select(d => new { d.ReferenceDocumentId, d.Number })
                    .ToListAsync();
                converted = pairs.GroupBy(x => x.ReferenceDocumentId!.Value)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Number)));
            }
            else converted = new Dictionary<Guid, string>();

            // Tax here is CGST plus SGST plus IGST and leaves cess out: 9, 9 and 0 give 18 while
            // cess stays in its own column.
            var rows = projected.Select(d => new
            {
                d.Id, d.Number, d.Date, d.SupplierId, d.SupplierName,
                d.SupplierGstin, d.SupplierInvoiceNo, d.SupplierInvoiceDate,
                d.DueDate, status = d.Status.ToString(), d.IsTaxInvoice, d.IsInterState,
                d.items,
                taxable = d.TaxableAmount, cgst = d.CgstAmount, sgst = d.SgstAmount, igst = d.IgstAmount, cess = d.CessAmount,
                freight = d.FreightAmount, discount = d.DiscountAmount,
                net = d.NetAmount, paid = d.PaidAmount,
                balance = balance.TryGetValue(d.Id, out var bal) ? bal : 0m,
                refersTo = d.ReferenceDocumentId.HasValue && refs.TryGetValue(d.ReferenceDocumentId.Value, out var rf) ? rf : null,
                convertedTo = converted.TryGetValue(d.Id, out var cv) ? cv : null,
                d.Remarks,
                tax = d.CgstAmount + d.SgstAmount + d.IgstAmount,
            }).ToList();

            // Without a page the full list is returned, at most 5000 rows.
            if (page is null) return Ok(rows);
            // Status counts for the stats bar.
            var live = rows.Count(r => r.status != "Cancelled");
            // Counts are taken over every filtered row, not just the requested page.
            var counts = new Dictionary<string, int> { ["live"] = live, ["cancelled"] = rows.Count - live };
            // Paging, sorting and totals are left to Paging, and the total names match the row
            // property names above.
            return Ok(Paging.ToPage(rows, page, size, sort, desc, counts,
                Paging.SumOf(rows, "taxable", "cgst", "sgst", "igst", "cess", "freight", "discount", "net", "paid", "balance", "tax")));
        }
    }
}
