/*
 * Serves the product catalogue over HTTP for the company and branch carried by the injected
 * request context. Reads share one filter chain. They then return either a plain name-ordered list
 * or a page with badge counts, and every row goes through ProjectAsync so list and detail
 * responses have one shape. Writes validate first, copy the DTO onto a tracked item with MapAsync,
 * adjust the branch opening movement, and commit everything in a single SaveChangesAsync call.
 * Company and Branch throw when the context lacks those ids, so list, detail and write endpoints
 * all need a branch set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Inventory;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

[ApiController, Authorize, Route("api/items")]
public sealed class ItemsController(BririVexDbContext db, IRequestContext ctx) : ControllerBase
{
    /// <summary>
    /// Throws InvalidOperationException when the request has no company id; used when stamping new
    /// items, tax rates and opening movements and when scoping code suggestions.
    /// </summary>
    private Guid Company => ctx.CompanyId!.Value;
    /// <summary>
    /// Throws the same way without a branch id; stock balances and opening movements are always
    /// read or written for this one branch.
    /// </summary>
    private Guid Branch => ctx.BranchId!.Value;
    /// <summary>
    /// Trims optional text and turns blank input into null, e.g. "  ab " becomes "ab" and "   "
    /// becomes null.
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The page argument picks the response shape; skip and take only apply when page is absent,
    /// and includeInactive defaults to true, so inactive items show unless excluded.
    /// </summary>
    [HttpGet, Permission("master.items", PermissionAction.View)]
    public async Task<IActionResult> List([FromQuery] string? q, [FromQuery] Guid? categoryId, [FromQuery] Guid? brandId, [FromQuery] bool includeInactive = true, [FromQuery] int skip = 0, [FromQuery] int take = 5000, [FromQuery] int? page = null, [FromQuery] int? size = null,
        [FromQuery] string? sort = null, [FromQuery] bool desc = false, [FromQuery] string? stat = null)
    {
        var query = db.Items.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(q)) query = query.WhereMatches(q);
        if (categoryId is { } c) query = query.Where(i => i.CategoryId == c);
        if (brandId is { } b) query = query.Where(i => i.BrandId == b);
        if (!includeInactive) query = query.Where(i => i.IsActive);

        // Legacy callers (the sales bill item search) read a plain list — unchanged shape.
        if (page is null)
        {
            // take is clamped, so 0 or a negative value becomes 1 and 50000 becomes 20000; skip is
            // passed through as given.
            List<Item> raw = await query.OrderBy(i => i.Name).Skip(skip).Take(Math.Clamp(take, 1, 20000))
                .Include(i => i.Barcodes).Include(i => i.PriceTiers).ToListAsync();
            return Ok(await ProjectAsync(raw));
        }

        // Low-stock ids come from the filtered query before any stat filter, so the "low" badge
        // and the "low" filter describe the same set.
        List<Guid> lowIds = await LowStockIdsAsync(query);

        // Badge counts over the same filtered query, awaited one after another on the context's connection.
        Dictionary<string, int> stats = new()
        {
            ["all"]    = await query.CountAsync(),
            ["active"] = await query.CountAsync(i => i.IsActive),
            ["low"]    = lowIds.Count,
            ["loose"]  = await query.CountAsync(i => i.IsWeighed),
        };
        // stat is matched exactly, case included; null or any other value leaves the query
        // unfiltered.
        query = stat switch
        {
            "active" => query.Where(i => i.IsActive),
            "low" => query.Where(i => lowIds.Contains(i.Id)),
            "loose" => query.Where(i => i.IsWeighed),
            _ => query,
        };
        // The total reuses the badge count instead of a new count query, e.g. stat "loose" with 12
        // weighed items gives 12, while null or "all" gives stats["all"].
        int total = stat is "active" or "low" or "loose" ? stats[stat] : stats["all"];

        int p = Paging.Page(page), s = Paging.Size(size);
        // AsSplitQuery loads the page's barcodes and price tiers in separate statements rather
        // than one joined result multiplied per barcode and tier.
        List<Item> rows = await Sorted(query, sort, desc)
            .PageOf(p, s)
            .Include(i => i.Barcodes).Include(i => i.PriceTiers)
            .AsSplitQuery()
            .ToListAsync();
        // ProjectAsync keeps input order, so the chosen sort carries into the response.
        var items = await ProjectAsync(rows);
        return Ok(new PageResult<object>(items, total, p, s, stats, null));
    }

    [HttpGet("{id:guid}"), Permission("master.items", PermissionAction.View)]
    public async Task<IActionResult> Get(Guid id)
    {
        Item? i = await db.Items.AsNoTracking().Include(x => x.Barcodes).Include(x => x.PriceTiers)
            .FirstOrDefaultAsync(x => x.Id == id);
        if (i is null) return NotFound(new { error = "Item not found." });
        // Project to the same shape as list rows so callers read Rate1..3 and the rest
        // without a separate detail-only DTO.
        var projected = await ProjectAsync(new List<Item> { i });
        // Exactly one item was passed in, so the projection has exactly one row.
        return Ok(projected[0]);
    }

    /// <summary>Column ordering or the default by name; Id tiebreak keeps pages stable.</summary>
    private static IQueryable<Item> Sorted(IQueryable<Item> q, string? sort, bool desc)
    {
        // sort is lower-cased, so "Code" and "code" match; null or an unknown column falls back to
        // Name, and desc applies to whichever column is chosen.
        IOrderedQueryable<Item> ordered = (sort ?? "").ToLowerInvariant() switch
        {
            "code" => desc ? q.OrderByDescending(i => i.Code) : q.OrderBy(i => i.Code),
            "localname" => desc ? q.OrderByDescending(i => i.LocalName) : q.OrderBy(i => i.LocalName),
            "hsncode" => desc ? q.OrderByDescending(i => i.HsnCode) : q.OrderBy(i => i.HsnCode),
            "storelocation" => desc ? q.OrderByDescending(i => i.StoreLocation) : q.OrderBy(i => i.StoreLocation),
            "isactive" => desc ? q.OrderByDescending(i => i.IsActive) : q.OrderBy(i => i.IsActive),
            _ => desc ? q.OrderByDescending(i => i.Name) : q.OrderBy(i => i.Name),
        };
        return ordered.ThenBy(i => i.Id);
    }

    /// <summary>
    /// Ids of the active items below their MIN STOCK at the current branch. Only the balances of
    /// items that have a MIN STOCK are read; a missing balance counts as 0.
    /// </summary>
    private async Task<List<Guid>> LowStockIdsAsync(IQueryable<Item> query)
    {
        // Id and MinStock are loaded for every active filtered item, and the MinStock > 0 test
        // then runs in memory.
        var withMin = await query.Where(i => i.IsActive)
            .Select(i => new { i.Id, i.MinStock }).ToListAsync();
        var thresholded = withMin.Where(i => i.MinStock > 0).ToList();
        // With no thresholds set, the balance query is skipped entirely.
        if (thresholded.Count == 0) return [];
        var ids = thresholded.Select(i => i.Id).ToList();

        var bal = await db.StockBalances.AsNoTracking()
            .Where(x => x.BranchId == Branch && ids.Contains(x.ItemId))
            .ToDictionaryAsync(x => x.ItemId, x => x.Qty);

        // The test is strictly below, e.g. MinStock 5 with Qty 5 is not low, with Qty 4 it is, and
        // with no balance row it reads as 0 and is low.
        return thresholded
            .Where(i => bal.GetValueOrDefault(i.Id) < i.MinStock)
            .Select(i => i.Id)
            .ToList();
    }

    /// <summary>Maps items to the list row shape with category, lookup, unit, tax and branch stock resolved.</summary>
    private async Task<List<object>> ProjectAsync(List<Item> items)
    {
        // Whole category, lookup, unit and tax tables are read on every call, so each row below is
        // resolved by in-memory id lookups.
        Dictionary<Guid, string> cats = await db.Categories.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        Dictionary<Guid, string> look = await db.Lookups.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Name);
        Dictionary<Guid, string> units = await db.Units.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.Code);
        Dictionary<Guid, TaxRate> taxes = await db.TaxRates.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x);
        // Balances in one round-trip; past 2000 items the whole branch is read instead of a long id list.
        List<Guid> ids = items.Select(i => i.Id).ToList();
        // Keys by ItemId, so one balance per item per branch is expected; a duplicate ItemId makes
        // ToDictionaryAsync throw.
        Dictionary<Guid, StockBalance> bal = ids.Count > 2000
            ? await db.StockBalances.AsNoTracking().Where(x => x.BranchId == Branch).ToDictionaryAsync(x => x.ItemId)
            : await db.StockBalances.AsNoTracking().Where(x => x.BranchId == Branch && ids.Contains(x.ItemId)).ToDictionaryAsync(x => x.ItemId);
        // Returns null both for a null id and for an id missing from the lookup table.
        string? Look(Guid? id) => id is { } g ? look.GetValueOrDefault(g) : null;
        return items.Select(i =>
        {
            // An unknown tax rate leaves tax null, which projects as GST and cess of 0.
            taxes.TryGetValue(i.TaxRateId, out TaxRate? tax);
            // No balance row leaves b null, so stock and openingQty project as 0.
            bal.TryGetValue(i.Id, out StockBalance? b);
            return (object)new
        {
            // An unknown unit id shows as "NOS"; barcodes appear both as an array and as joined
            // text such as "A1, B2".
            i.Id, i.Code, i.Name, i.LocalName, i.ShortName, i.Description, i.CategoryId, categoryName = i.CategoryId is { } cid ? cats.GetValueOrDefault(cid) : null,
            i.BrandId, brandName = Look(i.BrandId), i.SizeId, sizeName = Look(i.SizeId), i.ColourId, colourName = Look(i.ColourId),
            i.StyleId, styleName = Look(i.StyleId),
            unitCode = units.GetValueOrDefault(i.UnitId, "NOS"),
            i.HsnCode, gstPercent = tax?.GstPercent ?? 0, cessPercent = tax?.CessPercent ?? 0, i.PriceIncludesTax,
            i.Mrp, i.SalePrice, i.WholesalePrice, i.PurchasePrice, i.LandingCost, i.ParcelPrice, i.LabourCost,
            rate1 = RateOf(i, "Rate 1"), rate2 = RateOf(i, "Rate 2"), rate3 = RateOf(i, "Rate 3"),
            i.MinStock, i.ReorderLevel, i.ReorderQty, i.StoreLocation, i.DisplayOrder, i.Remarks,
            i.TrackBatches, i.TrackExpiry, i.IsWeighed, i.ScalePlu, i.AllowNegativeStock, i.AllowPriceOverride, i.IsActive,
            i.DefaultSupplierId, barcodes = i.Barcodes.Select(b => b.Barcode).ToArray(),
            barcodeText = string.Join(", ", i.Barcodes.Select(b => b.Barcode)),
            // Current stock and opening quantity at the user's branch.
            stock = b?.Qty ?? 0, openingQty = b?.OpeningQty ?? 0,
        };
        }).ToList();
    }

    /// <summary>Suggests the next numeric item code from the company's existing codes.</summary>
    [HttpGet("next-code"), Permission("master.items", PermissionAction.View)]
    public async Task<IActionResult> NextCode()
    {
        // Codes are company-wide, so the query filters are bypassed here.
        List<string> codes = await db.Items.IgnoreQueryFilters().Where(i => i.CompanyId == Company).Select(i => i.Code).ToListAsync();
        // Only codes of at most nine characters that parse as numbers count, others count as 0;
        // e.g. codes "1005", "A12" and "1234567890" give a max of 1005 and a suggestion of 1006.
        long max = codes.Select(c => { long n; return c.Length <= 9 && long.TryParse(c, out n) ? n : 0L; })
                        .DefaultIfEmpty(1000).Max();
        // The floor of 1001 covers no items (default 1000 plus one) and codes that are all
        // non-numeric (0 plus one, raised to 1001).
        return Ok(new { code = Math.Max(max + 1, 1001).ToString() });
    }

    [HttpPost, Permission("master.items", PermissionAction.Create)]
    public async Task<IActionResult> Create(ItemDto d)
    {
        var err = await ValidateAsync(d, null);
        if (err != null) return BadRequest(new { error = err });

        // Create: the item is mapped and added before the opening is set, so SetOpeningAsync sees
        // the mapped LandingCost and the item and its movement save together.
        var item = new Item { CompanyId = Company };
        await MapAsync(d, item);
        db.Items.Add(item);
        // Runs after MapAsync because the opening value is priced at the item's LandingCost.
        await SetOpeningAsync(item, d.OpeningQty);
        await db.SaveChangesAsync();
        return Ok(new { item.Id, item.Code });
    }

    [HttpPut("{id:guid}"), Permission("master.items", PermissionAction.Edit)]
    public async Task<IActionResult> Update(Guid id, ItemDto d)
    {
        // Loaded tracked with barcodes and tiers so MapAsync can diff those collections in place.
        Item? item = await db.Items.Include(x => x.Barcodes).Include(x => x.PriceTiers).FirstOrDefaultAsync(x => x.Id == id);
        if (item is null) return NotFound();
        // Passing the item's own id excludes it from the uniqueness checks, so keeping its current
        // code or barcodes is allowed.
        var err = await ValidateAsync(d, id);
        if (err != null) return BadRequest(new { error = err });

        await MapAsync(d, item);
        await SetOpeningAsync(item, d.OpeningQty);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("{id:guid}"), Permission("master.items", PermissionAction.Delete)]
    public async Task<IActionResult> Delete(Guid id)
    {
        Item? item = await db.Items.FirstOrDefaultAsync(x => x.Id == id);
        if (item is null) return NotFound();
        // Delete: an item with sales, purchases or non-opening movements is only deactivated;
        // otherwise it is removed for good.
        bool hasMoves = await db.StockMovements.AnyAsync(m => m.ItemId == id && m.Type != MovementType.Opening);
        // Opening movements alone don't count as use; any other movement, sale or purchase
        // keeps the item and only deactivates it.
        bool inUse = hasMoves
            || await db.SalesLines.AnyAsync(l => l.ItemId == id)
            || await db.PurchaseLines.AnyAsync(l => l.ItemId == id);
        // The response tells the two outcomes apart: 200 with deactivated true here, 204 after a
        // hard delete.
        if (inUse)
        {
            item.IsActive = false;
            await db.SaveChangesAsync();
            return Ok(new { deactivated = true });
        }
        // Clear the item's remaining (opening) movements before the hard delete.
        var openings = await db.StockMovements.Where(m => m.ItemId == id).ToListAsync();
        // Every movement left for the item, at any branch, is removed; the earlier check means
        // only opening movements can remain.
        foreach (var o in openings) db.StockMovements.Remove(o);
        db.Items.Remove(item);
        await db.SaveChangesAsync();
        return NoContent();
    }

    private async Task<string?> ValidateAsync(ItemDto d, Guid? id)
    {
        // Checks run in order and the first failure's message is returned; null means the DTO
        // passed.
        if (string.IsNullOrWhiteSpace(d.Code) || string.IsNullOrWhiteSpace(d.Name)) return "Item code and name are required.";
        if (d.Mrp < 0 || d.SalePrice < 0 || d.WholesalePrice < 0 || d.PurchasePrice < 0) return "Prices cannot be negative.";
        // An MRP of 0 means no cap, e.g. MRP 100 with sale price 105 fails, while MRP 0 with sale
        // price 105 passes.
        if (d.Mrp > 0 && d.SalePrice > d.Mrp) return "Sales rate cannot exceed MRP.";
        if (d.Mrp > 0 && d.WholesalePrice > d.Mrp) return "Wholesale rate cannot exceed MRP.";
        string code = d.Code.Trim();
        // The code is compared trimmed, as MapAsync stores it; on create id is null, so no item is
        // excluded.
        if (await db.Items.AnyAsync(i => i.Code == code && i.Id != id)) return "Item code " + code + " already exists. Use batches for multiple MRPs.";
        string[] bcs = (d.Barcodes ?? []).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToArray();
        if (bcs.Length > 0 && await db.ItemBarcodes.AnyAsync(b => bcs.Contains(b.Barcode) && b.ItemId != id))
            return "One of the barcodes is already used by another item.";
        // A new barcode may not equal any other item's code.
        if (bcs.Length > 0 && await db.Items.AnyAsync(i => bcs.Contains(i.Code) && i.Id != id))
            return "A barcode equals another item's code.";
        // Scale PLU only matters for weighed items, so only those are checked for uniqueness.
        if (d.IsWeighed && N(d.ScalePlu) is { } plu && await db.Items.AnyAsync(i => i.ScalePlu == plu && i.Id != id))
            return "Scale PLU " + plu + " is already used.";
        return null;
    }

    private async Task MapAsync(ItemDto d, Item i)
    {
        // An unknown unit code falls back to "NOS"; FirstAsync throws if no unit with that code
        // exists either.
        Unit unit = await db.Units.FirstOrDefaultAsync(u => u.Code == d.UnitCode) ?? await db.Units.FirstAsync(u => u.Code == "NOS");
        // An exact non-exempt GST and cess match is preferred.
        TaxRate? tax = await db.TaxRates.FirstOrDefaultAsync(t => t.GstPercent == d.GstPercent && t.CessPercent == d.CessPercent && !t.IsExempt);
        // No exact match: with no cess asked for, a rate with the same GST percent and no cess will do.
        tax ??= d.CessPercent == 0 ? await db.TaxRates.FirstOrDefaultAsync(t => t.GstPercent == d.GstPercent && t.CessPercent == 0 && !t.IsExempt) : null;
        if (tax is null)
        {
            // The name is built from the percents, e.g. GST 18 with cess 12 gives "GST 18% + Cess
            // 12%" and 5.5 with no cess gives "GST 5.5%"; the rate is saved with the caller's
            // SaveChangesAsync.
            tax = new TaxRate { CompanyId = Company, Name = "GST " + d.GstPercent.ToString("0.##") + "%" + (d.CessPercent > 0 ? " + Cess " + d.CessPercent.ToString("0.##") + "%" : ""), GstPercent = d.GstPercent, CessPercent = d.CessPercent };
            db.TaxRates.Add(tax);
        }

        i.Code = d.Code.Trim(); i.Name = d.Name.Trim(); i.LocalName = N(d.LocalName); i.ShortName = N(d.ShortName); i.Description = N(d.Description);
        i.UnitId = unit.Id; i.TaxRateId = tax.Id; i.HsnCode = N(d.HsnCode);
        i.Mrp = d.Mrp; i.SalePrice = d.SalePrice; i.WholesalePrice = d.WholesalePrice; i.PurchasePrice = d.PurchasePrice;
        // LandingCost is only seeded from the purchase price while it is 0, so later
        // purchase-price edits leave a set landing cost alone.
        if (i.LandingCost == 0) i.LandingCost = d.PurchasePrice;
        i.ParcelPrice = d.ParcelPrice; i.LabourCost = d.LabourCost; i.MinStock = d.MinStock; i.ReorderLevel = d.ReorderLevel;
        i.ReorderQty = d.ReorderQty; i.StoreLocation = N(d.StoreLocation); i.DisplayOrder = d.DisplayOrder; i.Remarks = N(d.Remarks);
        i.PriceIncludesTax = d.PriceIncludesTax; i.TrackBatches = d.TrackBatches; i.TrackExpiry = d.TrackExpiry; i.IsWeighed = d.IsWeighed; i.ScalePlu = N(d.ScalePlu);
        i.CategoryId = d.CategoryId; i.BrandId = d.BrandId; i.SizeId = d.SizeId; i.ColourId = d.ColourId; i.StyleId = d.StyleId;
        i.DefaultSupplierId = d.DefaultSupplierId;
        i.AllowNegativeStock = d.AllowNegativeStock; i.AllowPriceOverride = d.AllowPriceOverride; i.IsActive = d.IsActive;
        // The margin is recalculated only when both prices are positive, e.g. sale 120 on landing
        // cost 100 gives 20.00; otherwise the old value stays.
        if (i.SalePrice > 0 && i.LandingCost > 0) i.MarginPercent = Math.Round((i.SalePrice - i.LandingCost) / i.LandingCost * 100m, 2);

        // Wanted barcodes are trimmed, blank-free and distinct, e.g. " B ", "B" and "" collapse to
        // one "B".
        var wanted = (d.Barcodes ?? []).Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct().ToList();
        // The diff keeps rows that stay, e.g. existing {A, B} with wanted {B, C} removes A, keeps
        // the B row and adds C.
        foreach (var b in i.Barcodes.Where(b => !wanted.Contains(b.Barcode)).ToList()) { i.Barcodes.Remove(b); db.ItemBarcodes.Remove(b); }
        foreach (var bc in wanted.Where(bc => i.Barcodes.All(x => x.Barcode != bc))) i.Barcodes.Add(new ItemBarcode { ItemId = i.Id, Barcode = bc });

        // Only the FixedPrice tier with this level name is touched; other tiers on the item stay
        // as they are.
        void Tier(string name, decimal price)
        {
            var t = i.PriceTiers.FirstOrDefault(x => x.Level == name && x.Mode == PricingMode.FixedPrice);
            // A rate of 0 or below deletes the tier from both the collection and the context,
            // which RateOf then reports as 0.
            if (price <= 0) { if (t != null) { i.PriceTiers.Remove(t); db.ItemPriceTiers.Remove(t); } return; }
            if (t is null) { t = new ItemPriceTier { ItemId = i.Id, Mode = PricingMode.FixedPrice, Level = name, MinQty = 0 }; i.PriceTiers.Add(t); }
            t.Price = price;
        }
        Tier("Rate 1", d.Rate1); Tier("Rate 2", d.Rate2); Tier("Rate 3", d.Rate3);
    }

    /// <summary>Current Rate-N for an item (0 when no tier set) — the list and edit screen expose exactly three columns.</summary>
    internal static decimal RateOf(Item i, string level) =>
        i.PriceTiers.FirstOrDefault(t => t.Level == level && t.Mode == PricingMode.FixedPrice)?.Price ?? 0m;

    /// <summary>Sets (or clears) the item's opening stock as a single OPENING movement at the user's branch.</summary>
    private async Task SetOpeningAsync(Item item, decimal? qty)
    {
        // A null quantity leaves any opening movement untouched, while 0 removes it.
        if (qty is null) return;
        // Only the batchless opening movement at the current branch is managed here.
        StockMovement? opening = await db.StockMovements.FirstOrDefaultAsync(x =>
            x.ItemId == item.Id && x.BranchId == Branch && x.Type == MovementType.Opening && x.BatchId == null);
        if (qty == 0)
        {
            if (opening is not null) db.StockMovements.Remove(opening);
            return;
        }
        if (opening is null)
        {
            // The date and document number are set only when the movement is created, so later
            // edits keep the original date.
            opening = new StockMovement
            {
                CompanyId = Company, BranchId = Branch, ItemId = item.Id, Type = MovementType.Opening,
                Date = DateOnly.FromDateTime(DateTime.Today), DocumentNumber = "Opening",
            };
            db.StockMovements.Add(opening);
        }
        // The sign picks the column, e.g. qty -5 at cost 10 gives InQty 0, OutQty 5 and a Value of
        // -50.00.
        opening.InQty = qty.Value > 0 ? qty.Value : 0;
        opening.OutQty = qty.Value < 0 ? -qty.Value : 0;
        opening.UnitCost = item.LandingCost;
        opening.Value = Math.Round(qty.Value * item.LandingCost, 2);
    }

    /// <param name="DefaultSupplierId">Supplier pre-filled on purchase lines.</param>
    public sealed record ItemDto(string Code, string Name, string? LocalName, string? ShortName, string UnitCode,
        decimal GstPercent, string? HsnCode, decimal Mrp, decimal SalePrice, decimal WholesalePrice, decimal PurchasePrice,
        decimal MinStock, decimal ReorderLevel, string? StoreLocation, bool PriceIncludesTax = true, bool TrackBatches = false, bool TrackExpiry = false,
        bool IsWeighed = false, string? ScalePlu = null, string[]? Barcodes = null, Guid? CategoryId = null, Guid? BrandId = null, Guid? SizeId = null,
        Guid? ColourId = null, Guid? StyleId = null, string? Description = null, string? Remarks = null,
        decimal ParcelPrice = 0, decimal LabourCost = 0, decimal ReorderQty = 0, int DisplayOrder = 0,
        decimal Rate1 = 0, decimal Rate2 = 0, decimal Rate3 = 0, decimal? OpeningQty = null,
        bool AllowNegativeStock = true, bool AllowPriceOverride = true, bool IsActive = true,
        decimal CessPercent = 0, Guid? DefaultSupplierId = null);
}
