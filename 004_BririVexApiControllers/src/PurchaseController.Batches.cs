/*
 * Returns an item's most recent posted purchase batches to callers allowed to view any purchasing
 * module. The permission check runs first; only then is the read-only query built, filtered,
 * ordered newest first, projected and capped at twenty rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Common;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{

    /// <summary>
    /// Batches GET
    /// - id (item) -> batches for item
    /// </summary>
    [HttpGet("batches")]
    public async Task<IActionResult> Batches([FromQuery] Guid id)
    {
        // Allow reading batches for purchase entry, order, or return modules
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order").ConfigureAwait(false))
        {
            // Viewing in any one of the three modules is enough, yet the denial always names
            // purchase.entry.
            return Denied("purchase.entry", PermissionAction.View);
        }

        // Ordering by creation time after date keeps same-day documents in a fixed order, so the
        // twenty-row cutoff stays consistent. Returns, orders and unposted documents are excluded.
        var list = await db.PurchaseLines.AsNoTracking()
            .Join(db.PurchaseDocuments.AsNoTracking(), l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.l.ItemId == id && x.d.Kind == PurchaseKind.Bill && x.d.Status == DocumentStatus.Posted)
            .OrderByDescending(x => x.d.Date).ThenByDescending(x => x.d.CreatedAtUtc)
            .Select(x => new
            {
                x.d.Number,
                x.d.Date,
                x.d.SupplierName,
                x.l.Qty,
                x.l.FreeQty,
                x.l.Rate,
                x.l.DiscountPercent,
                x.l.GstPercent,
                x.l.LandingCost,
                x.l.Mrp,
                x.l.SalePrice
            })
            .Take(20)
            .ToListAsync().ConfigureAwait(false);
        // An unknown or unpurchased item yields an empty list, not an error.
        return Ok(list);
    }

}
