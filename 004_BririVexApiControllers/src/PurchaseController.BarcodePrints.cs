/*
 * Lists purchase invoice lines for barcode label printing after a permission check, limited to the
 * caller's branch and to active purchase documents. Filters narrow the document query, which is
 * then joined to its flat lines, sorted newest date first, then by document number and line
 * number, and capped at 3000 rows. Suppliers and items for those rows are fetched in batches by
 * distinct id, and lookup and unit names are loaded whole, so each output row is built in memory
 * from dictionaries.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    // ---- supplier barcode print codes ----

    /// <summary>The item barcode print log of supplier bills, one row per bill line.</summary>
    [HttpGet("barcode-prints")]
    public async Task<IActionResult> ListBarcodePrints([FromQuery] Guid? documentId, [FromQuery] DateOnly? from,
        [FromQuery] DateOnly? to, [FromQuery] Guid? supplierId)
    {
        // The permission check runs before any query, so a denied caller causes no database work.
        if (!await Can("purchase.barcode-print", PermissionAction.View)) return Denied("purchase.barcode-print", PermissionAction.View);
        // Read-only query; only active documents of the purchase kind in the caller's branch can
        // appear.
        var q = db.PurchaseDocuments.AsNoTracking()
            .Where(d => d.BranchId == Branch && d.Kind == PurchaseKind.Bill && d.Status == DocumentStatus.Posted);
        // A document id overrides every other filter, so the date range and supplier are ignored
        // when it is given.
        if (documentId.HasValue) q = q.Where(d => d.Id == documentId.Value);
        else
        {
            // Both bounds are inclusive and each is optional, so giving only from yields an
            // open-ended range.
            if (from.HasValue) q = q.Where(d => d.Date >= from.Value);
            if (to.HasValue) q = q.Where(d => d.Date <= to.Value);
            if (supplierId.HasValue) q = q.Where(d => d.SupplierId == supplierId.Value);
        }

        // the bill's lines, flat (purchase_lines)
        var rows = await q
            .Join(db.PurchaseLines.AsNoTracking(), d => d.Id, l => l.DocumentId, (d, l) => new { d, l })
            .OrderByDescending(x => x.d.Date).ThenBy(x => x.d.Number).ThenBy(x => x.l.LineNo)
            .Select(x => new { x.d.Number, x.d.Date, x.d.SupplierId, x.d.SupplierName, line = x.l })
            .Take(3000).ToListAsync();

        var supIds = rows.Select(r => r.SupplierId).Distinct().ToList();
        // The supplier code falls back to Code when ShortName is null, and suppliers missing from
        // Parties get a null code in the output.
        var sup = await db.Parties.AsNoTracking().Where(p => supIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.ShortName ?? p.Code);
        var itemIds = rows.Select(r => r.line.ItemId).Distinct().ToList();
        // Items are loaded with their barcodes and price tiers in one query, keyed by id for the
        // per-row lookup.
        var items = await db.Items.AsNoTracking().Include(i => i.Barcodes).Include(i => i.PriceTiers)
            .Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        // Brand names resolve through the lookup table and category names through the categories,
        // both loaded in full.
        var look = await db.Lookups.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name);
        var cats = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);

        return Ok(rows.Select(r =>
        {
            // When a line's item is not found, it is null and the row is still returned, with an
            // empty code and name, null descriptive fields and zero sale and alternate prices.
            items.TryGetValue(r.line.ItemId, out var it);
            return new
            {
                docNo = r.Number, docDate = r.Date,
                supplierId = r.SupplierId, supplierCode = sup.GetValueOrDefault(r.SupplierId), supplierName = r.SupplierName,
                itemId = r.line.ItemId, itemCode = it?.Code ?? "", itemName = it?.Name ?? "",
                itemSpec = it?.Description, barcode = r.line.LotBarcode ?? it?.Barcodes.FirstOrDefault()?.Barcode,
                categoryName = it?.CategoryId == null ? null : cats.GetValueOrDefault(it.CategoryId.Value),
                brandName = it?.BrandId == null ? null : look.GetValueOrDefault(it.BrandId.Value),
                unitName = it == null ? "" : units.GetValueOrDefault(it.UnitId),
                productionDate = r.line.MfgDate, expiryDate = r.line.ExpiryDate,
                priceSale = it?.SalePrice ?? 0m, priceCost = r.line.LandingCost,
                altConv = r.line.PerPack, vat = r.line.GstPercent,
                // wholesale pricing from the item's quantity breaks (quantity/price)
                prices = it == null ? new List<object>() : it.PriceTiers.Where(t => t.Level == null).OrderBy(t => t.MinQty)
                    .Select(t => (object)new { quantity = t.MinQty, price = t.Price }).ToList(),
                // The item's named rate levels ("Rate 1".."Rate 3").
                altPrices = it == null ? new List<object>() : it.PriceTiers.Where(t => t.Level != null).OrderBy(t => t.Level)
                    .Select(t => (object)new { quantity = t.MinQty, price = t.Price }).ToList()
            };
        }));
    }
}
