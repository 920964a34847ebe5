/*
 * Returns one purchase invoice of the current branch with its lines, after a permission check,
 * plus how much of each item can still be returned. It subtracts quantities on non-cancelled
 * return documents that reference this invoice from the invoiced quantities, counting free
 * quantities in both.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using BririVex.Api.Contracts;
using BririVex.Api.Supporting;
using BririVex.Domain.Common;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    // GET /api/purchase/{id} — الفاتورة كاملة مع السطور للاسترجاع
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        if (!await Can("purchase.return", PermissionAction.View)) return Denied("purchase.return", PermissionAction.View);
        // Because of the kind and branch filters, an id that belongs to a return document or to
        // another branch also ends in NotFound.
        var doc = await ccx.PurchaseDocuments.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.Kind == PurchaseKind.Bill && x.BranchId == Branch);
        if (doc is null) return NotFound();
        // الكميات المرتجعة سابقاً (مرتجعات مشتريات مرتبطة) لكل صنف
        var returned = await ccx.PurchaseDocuments.AsNoTracking().Include(x => x.Lines)
            .Where(x => x.ReferenceDocumentId == id && x.Kind == PurchaseKind.Return && x.Status != DocumentStatus.Cancelled)
            .SelectMany(x => x.Lines)
            .Select(l => new { l.ItemId, l.Qty, l.FreeQty })
            .ToListAsync();
        // Remaining is computed per item across all of its lines. For example, lines of 10+2 and 5
        // for one item, minus returns totalling 4, gives 13. Returned items that are not on this
        // invoice are ignored.
        var left = doc.Lines.GroupBy(l => l.ItemId).ToDictionary(g => g.Key,
            g => g.Sum(l => l.Qty + l.FreeQty) - returned.Where(r => r.ItemId == g.Key).Sum(r => r.Qty + r.FreeQty));
        // Lines sharing an item each show that item's whole remaining figure. The lookup always
        // succeeds because the keys come from these same lines.
        return Ok(new
        {
            doc.Id, doc.Number, doc.Date, doc.SupplierId, doc.SupplierInvoiceNo,
            doc.RatesIncludeTax, doc.IsTaxInvoice,
            lines = doc.Lines.OrderBy(l => l.LineNo).Select(l => new { Line = l,
                RemainingBase = left[l.ItemId] })
        });
    }
}
