/*
 * Serves a read-only endpoint over purchase documents, using no-tracking queries on the shared db
 * context and returning an anonymous JSON shape. The outstanding view nets the quantities
 * invoiced against an order by the returns, per item.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Purchasing;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    /// <summary>
    /// Per line of a purchase order, the quantity still open: what its Purchase Invoices
    /// took per item, less what was returned, capped at the line's own quantity.
    /// </summary>
    [HttpGet("{id:guid}/outstanding")]
    public async Task<IActionResult> OutstandingFromOrder(Guid id, CancellationToken ct)
    {
        var po = await db.PurchaseDocuments.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);
        if (po is null) return NotFound();
        // returned holds the lines (ItemId, Qty, FreeQty) of live returns recorded against the
        // invoices raised from this order; they are filtered per item in memory.
        var returned = await db.PurchaseDocuments.AsNoTracking()
            .Where(r => r.Kind == PurchaseKind.Return && r.Status != DocumentStatus.Cancelled
                && db.PurchaseDocuments.Any(b => b.Id == r.ReferenceDocumentId && b.ReferenceDocumentId == id))
            .SelectMany(r => r.Lines).ToListAsync(ct);
        // Counts only non-cancelled PurchaseInvoice documents that reference this order. Their
        // lines are fetched and then grouped in memory. Each item's figure is invoiced Qty+FreeQty
        // minus returned Qty+FreeQty, so it can be negative. An item that was returned but never
        // invoiced gets no entry.
        var left = (await db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.Kind == PurchaseKind.Bill && x.ReferenceDocumentId == id
                && x.Status != DocumentStatus.Cancelled)
            .SelectMany(x => x.Lines)
            .ToListAsync(ct))
            .GroupBy(l => l.ItemId)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Qty + l.FreeQty)
                - returned.Where(r => r.ItemId == g.Key).Sum(r => r.Qty + r.FreeQty));
        // returnable clamps each line between 0 and the line's own Qty+FreeQty. Take a line of 10
        // plus 2 free: if 8 were invoiced and 3 returned, left is 5, so returnable is 5. If 2 were
        // invoiced and 3 returned, left is -1, so returnable is 0. Lines sharing an item each use
        // the whole per-item figure. A cancelled order gives an empty OpenQty, but its lines still
        // carry returnable values.
        return Ok(new
        {
            lines = po.Lines.Select(l => new
            {
                line = l,
                returnable = Math.Max(0m, Math.Min(l.Qty + l.FreeQty,
                    left.GetValueOrDefault(l.ItemId))),
            }),
            OpenQty = po.Status == DocumentStatus.Cancelled ? new Dictionary<Guid, decimal>() : left,
        });
    }
}
