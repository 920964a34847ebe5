/*
 * Serves the barcode-print screen's item search. After a permission check, it finds up to 40
 * active items that match the query and shapes each into a print line with one label pending.
 * Brand, size and unit names are resolved from lookup tables loaded alongside the items. The class
 * also holds small request records for cancelling and for reporting printed counts.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    private static readonly string[] AnyPurchaseScreen =
        ["purchase.entry", "purchase.return", "purchase.order", "purchase.register", "purchase.return-register", "purchase.barcode-print"];

    /// <summary>Purchasable items for the Item-Barcode Print modal. Search-driven (never the full catalog); each item comes
    /// back shaped like a print line with a single label pending.</summary>
    [HttpGet("label-items")]
    public async Task<IActionResult> LabelItems([FromQuery] string? q)
    {
        // The permission check runs before the blank-query shortcut, so a caller without
        // permission is denied even when the search is empty.
        if (!await Can("purchase.barcode-print", PermissionAction.View)) return Denied("purchase.barcode-print", PermissionAction.View);
        if (string.IsNullOrWhiteSpace(q)) return Ok(Array.Empty<object>());

        // Barcodes are eager-loaded because each row prints the first one. Results are ordered by
        // name and capped at 40.
        var items = await db.Items.AsNoTracking().Include(i => i.Barcodes).Where(i => i.IsActive)
            .WhereMatches(q).OrderBy(i => i.Name).Take(40).ToListAsync();
        var look = await db.Lookups.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name);
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);
        // For example, an item with no barcodes and an unknown unit id gets its code as the
        // barcode and "NOS" as the unit. Its lineId and number stay null because no document line
        // exists.
        return Ok(items.Select(i => new
        {
            lineId = (Guid?)null, number = (string?)null, itemId = i.Id, code = i.Code, name = i.Name, localName = i.LocalName,
            brand = i.BrandId is { } b ? look.GetValueOrDefault(b) : null,
            size = i.SizeId is { } s ? look.GetValueOrDefault(s) : null,
            unit = units.GetValueOrDefault(i.UnitId, "NOS"),
            barcode = i.Barcodes.FirstOrDefault()?.Barcode ?? i.Code,
            i.Mrp, i.SalePrice,
            i.WholesalePrice, i.LandingCost, rate = i.PurchasePrice, qty = 1m, printed = 0m, pending = 1m,
            retailTiers = Array.Empty<object>(), wholesaleTiers = Array.Empty<object>()
        }));
    }

    public sealed record CancelDto(string? Reason);

    public sealed record PrintedLine(Guid LineId, decimal Count);
    public sealed record PrintedDto(IReadOnlyList<PrintedLine> Lines);
}
