/*
 * Serves the store's repack screens over HTTP, and every query is limited to the caller's branch
 * from the request context. Live stock is never stored: it is summed from the branch's stock
 * movements on each call. New pack items take most of their settings from their bulk item and get
 * a generated numeric code when none is given. Posting and cancelling go to RepackService, whose
 * PostingException becomes a 422 with the message. The history and line reports filter and shape
 * in memory, return a flat array without a page, and otherwise go through Paging with totals.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;
using System.Linq.Expressions;

namespace BririVex.Api.Controllers;

/// <summary>Re-pack stock from a bulk item into pack items. GET packs/{bulkId} lists the bulk item's packs
/// with live stock; POST pack-item creates a pack item; POST runs the re-pack; GET lists past re-packs
/// and GET lines their pack lines; the labels endpoints keep the pack-label queue.</summary>
[ApiController, Authorize, Route("api/stores/repack")]
public sealed class RepackController : ControllerBase
{
    /// <summary>
    /// Scoped database context, the request's tenant context, and the repack service; the service
    /// is used only by Post and Cancel.
    /// </summary>
    BririVexDbContext _db; IRequestContext _ctx; RepackService _repack;
    public RepackController(BririVexDbContext db, IRequestContext ctx, RepackService repack) { _db = db; _ctx = ctx; _repack = repack; }
    /// <summary>
    /// Company and Branch unwrap the request context's ids and assume they are set; Branch scopes
    /// every read and write here, while Company is stamped on new items and bounds code numbering.
    /// </summary>
    Guid Company => _ctx.CompanyId!.Value;
    Guid Branch => _ctx.BranchId!.Value;
    /// <summary>
    /// Business-rule failures from the service reach the client as 422 with a body of the form
    /// {error}, not as a server error.
    /// </summary>
    IActionResult Fail(PostingException e) => UnprocessableEntity(new { error = e.Message });
    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed, so "  ABC " gives
    /// "ABC" and "   " gives null; the null is what lets the callers' ?? fallbacks take over.
    /// </summary>
    static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A missing bound defaults to the server's local today, or to 30 days before it; callers
    /// compare with &gt;= and &lt;=, so a call with neither bound covers 31 days.
    /// </summary>
    static (DateOnly, DateOnly) Range(DateOnly? from, DateOnly? to)
    {
        var t = DateOnly.FromDateTime(DateTime.Today);
        return (from ?? t.AddDays(-30), to ?? t);
    }

    // live stock per item — one sum over the branch's stock movements.
    async Task<Dictionary<Guid, decimal>> StockAsync(IEnumerable<Guid> itemIds)
    {
        // Distinct ids keep the IN list short; an item with no movements gets no key, and callers
        // read it as 0 through GetValueOrDefault.
        var ids = itemIds.Distinct().ToList();
        var rows = await _db.StockMovements.AsNoTracking()
            .Where(m => m.BranchId == Branch && ids.Contains(m.ItemId))
            .Select(m => new { m.ItemId, m.InQty, m.OutQty }).ToListAsync();
        // Sums in memory after a narrow projection: movements in 10, out 3, in 2 give 9, and heavy
        // outflow can give a negative number.
        return rows.GroupBy(m => m.ItemId).ToDictionary(g => g.Key, g => g.Sum(m => m.InQty - m.OutQty));
    }

    /// <summary>The bulk item's active pack items, each with its unit, pack size, MRP, selling rate,
    /// cost (landing cost, else purchase price), live stock and first barcode.
    /// Sorted by pack size (smallest first), then by name.</summary>
    [HttpGet("packs/{bulkItemId:guid}"), Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> Packs(Guid bulkItemId)
    {
        // Only active items whose RepackFromItemId points at this bulk are returned; inactive
        // packs are hidden.
        var items = await _db.Items.AsNoTracking().Include(i => i.Barcodes)
            .Where(i => i.RepackFromItemId == bulkItemId && i.IsActive).ToListAsync();
        // Unit codes come from the whole Units table; an item whose unit is not found shows "NOS".
        var units = await _db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);
        var stock = await StockAsync(items.Select(i => i.Id));
        // Cost falls back to PurchasePrice when LandingCost is zero or less, and the barcode is
        // the first of the included barcodes, with no ordering applied.
        return Ok(items.OrderBy(i => i.RepackPackSize).ThenBy(i => i.Name).Select(i => new
        {
            i.Id, i.Code, i.Name, i.LocalName, unitCode = units.GetValueOrDefault(i.UnitId, "NOS"),
            packSize = i.RepackPackSize, i.Mrp, i.SalePrice, landingCost = i.LandingCost > 0 ? i.LandingCost : i.PurchasePrice,
            stock = stock.GetValueOrDefault(i.Id), barcode = i.Barcodes.FirstOrDefault()?.Barcode,
            i.TrackBatches
        }));
    }

    /// <summary>Create a pack-sized item off a bulk one — it takes the bulk's tax, HSN, category, brand,
    /// supplier and stock settings, gets its own code and optional barcode, and is costed at the bulk's
    /// landing (else purchase) cost × pack size.</summary>
    public sealed record NewPackDto(Guid BulkItemId, string Name, decimal PackSize,
        string? Code = null, string? Barcode = null, string? UnitCode = null,
        decimal Mrp = 0m, decimal SalePrice = 0m, string? LocalName = null);

    /// <summary>
    /// Creating a pack item is guarded by the item-master permission, not the repack one.
    /// </summary>
    [HttpPost("pack-item"), Permission("master.items", PermissionAction.Create)]
    public async Task<IActionResult> NewPack(NewPackDto d)
    {
        // The bulk item is looked up by id alone, with no active check, and it is tracked though
        // only its fields are read.
        var bulk = await _db.Items.FirstOrDefaultAsync(i => i.Id == d.BulkItemId);
        if (bulk is null) return BadRequest(new { error = "Choose the bulk item first." });
        if (string.IsNullOrWhiteSpace(d.Name)) return BadRequest(new { error = "Enter the pack item name, e.g. Toor Dal 500 g." });
        if (d.PackSize <= 0) return BadRequest(new { error = "Enter the pack size (bulk quantity in one pack)." });
        if (d.Mrp < 0 || d.SalePrice < 0) return BadRequest(new { error = "Prices cannot be negative." });
        // An MRP of 0 means no ceiling: MRP 0 with selling 50 passes, while MRP 40 with selling 50
        // is rejected.
        if (d.Mrp > 0 && d.SalePrice > d.Mrp) return BadRequest(new { error = "Selling price cannot be more than MRP." });

        // A supplied code is trimmed and used as it is; only a blank one falls back to the next
        // numeric code.
        var code = N(d.Code) ?? await NextCodeAsync();
        if (await _db.Items.AnyAsync(i => i.Code == code)) return BadRequest(new { error = $"Item code {code} already exists." });
        var barcode = N(d.Barcode);
        // A barcode is rejected if it equals any existing barcode or any existing item code.
        if (barcode is not null && (await _db.ItemBarcodes.AnyAsync(b => b.Barcode == barcode)
                                    || await _db.Items.AnyAsync(i => i.Code == barcode)))
            return BadRequest(new { error = $"Barcode {barcode} is already used." });
        var name = d.Name.Trim();
        // The duplicate-name check looks only at active items, so the name of an inactive item can
        // be reused.
        if (await _db.Items.AnyAsync(i => i.Name == name && i.IsActive))
            return BadRequest(new { error = $"An item named {name} already exists. Pick it from the list instead." });

        // Unit choice: the requested code if it exists, otherwise "PKT", otherwise "NOS";
        // FirstAsync throws if even "NOS" is missing.
        var unit = N(d.UnitCode) is { } uc
            ? await _db.Units.FirstOrDefaultAsync(u => u.Code == uc)
            : null;
        unit ??= await _db.Units.FirstOrDefaultAsync(u => u.Code == "PKT")
                 ?? await _db.Units.FirstAsync(u => u.Code == "NOS");
        // Estimated cost is the bulk's unit cost times the pack size, rounded to 4 places: a
        // landing cost of 120 per kg with a 0.5 pack gives 60.0000.
        var estCost = Math.Round((bulk.LandingCost > 0 ? bulk.LandingCost : bulk.PurchasePrice) * d.PackSize, 4);
        // The pack copies the bulk's tax, HSN, category, brand, supplier, expiry and
        // negative-stock settings; the selling price falls back to MRP when 0, and both purchase
        // and landing cost start at the estimate.
        var item = new Item
        {
            CompanyId = Company, Code = code, Name = name, LocalName = N(d.LocalName),
            UnitId = unit.Id, TaxRateId = bulk.TaxRateId, HsnCode = bulk.HsnCode,
            PriceIncludesTax = bulk.PriceIncludesTax, CategoryId = bulk.CategoryId, BrandId = bulk.BrandId,
            DefaultSupplierId = bulk.DefaultSupplierId,
            Mrp = d.Mrp, SalePrice = d.SalePrice > 0 ? d.SalePrice : d.Mrp,
            PurchasePrice = estCost, LandingCost = estCost,
            TrackExpiry = bulk.TrackExpiry, AllowNegativeStock = bulk.AllowNegativeStock,
            RepackFromItemId = bulk.Id, RepackPackSize = d.PackSize
        };
        // The barcode is added through the item's Barcodes collection, so it is saved with the
        // item in the single SaveChanges below.
        if (barcode is not null) item.Barcodes.Add(new ItemBarcode { ItemId = item.Id, Barcode = barcode });
        _db.Items.Add(item);
        await _db.SaveChangesAsync();
        // The reply has the same shape as a Packs row, with stock 0 because a new item has no
        // movements yet.
        return Ok(new { item.Id, item.Code, item.Name, item.LocalName, unitCode = unit.Code,
            packSize = d.PackSize, item.Mrp, item.SalePrice,
            landingCost = estCost, stock = 0m, barcode, item.TrackBatches });
    }

    /// <summary>
    /// The next code is one above the largest numeric code the company holds, and never below 1001.
    /// </summary>
    async Task<string> NextCodeAsync()
    {
        // IgnoreQueryFilters brings in the company's rows that the default filters would hide, so
        // their numbers are counted too.
        var codes = await _db.Items.IgnoreQueryFilters().Where(i => i.CompanyId == Company).Select(i => i.Code).ToListAsync();
        // Only codes of up to 9 characters that parse as a long count, and all others count as 0:
        // codes "1005", "ABC" and "1234567890" give a maximum of 1005, so the result is "1006";
        // with no codes, or only "42", the result is "1001".
        var max = codes.Select(c => c.Length <= 9 && long.TryParse(c, out var n) ? n : 0L).DefaultIfEmpty(1000L).Max();
        return Math.Max(max + 1, 1001L).ToString();
    }

    /// <summary>Post a re-pack — consume the bulk item, produce packs; returns the entry (number, packs, cost).</summary>
    [HttpPost, Permission("stock.repack", PermissionAction.Create)]
    public async Task<IActionResult> Post(RepackRequest r)
    {
        try
        {
            // The service does the posting; the reply carries only the entry's id, number, packs,
            // cost and wastage.
            var d = await _repack.PostAsync(Company, Branch, r);
            return Ok(new { d.Id, d.Number, d.TotalPacks, d.TotalCost, d.WastageQty });
        }
        catch (PostingException e) { return Fail(e); }
    }

    /// <summary>One re-pack with its pack lines — for the detail view.</summary>
    [HttpGet("{id:guid}"), Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> Get(Guid id)
    {
        // Scoped to the branch, so an entry from another branch answers 404 like a missing one.
        var d = await _db.RepackEntries.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        if (d is null) return NotFound(new { error = "Repack entry not found." });
        // Lines are put in LineNo order in memory before the entity itself is serialised.
        d.Lines = d.Lines.OrderBy(l => l.LineNo).ToList();
        return Ok(d);
    }

    /// <summary>Cancel a re-pack, with an optional reason.</summary>
    [HttpPost("{id:guid}/cancel"), Permission("stock.repack", PermissionAction.Delete)]
    public async Task<IActionResult> Cancel(Guid id, CancelBody? b)
    {
        try
        {
            // The reason may be null; success answers 204 with no body.
            await _repack.CancelAsync(Company, Branch, id, b?.Reason);
            return NoContent();
        }
        catch (PostingException e) { return Fail(e); }
    }
    public sealed record CancelBody(string? Reason);

    /// <summary>Re-pack history for the period: the bulk consumed, packed and wasted, the packs made and the cost.
    /// Without a page it returns the flat list; with one it pages it, counts live and cancelled entries
    /// and totals the live ones.</summary>
    [HttpGet, Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> List([FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] Guid? bulkItemId, [FromQuery] int? page = null, [FromQuery] int? size = null,
        [FromQuery] string? sort = null, [FromQuery] bool desc = false, [FromQuery] string? q = null)
    {
        var (f, t) = Range(from, to);
        // Entries of every status are listed, cancelled ones included; Lines are included for the
        // packs summary text.
        var qry = _db.RepackEntries.AsNoTracking().Include(p => p.Lines)
            .Where(p => p.BranchId == Branch && p.Date >= f && p.Date <= t);
        if (bulkItemId is not null) { var bid = bulkItemId.Value; qry = qry.Where(p => p.BulkItemId == bid); }
        if (!string.IsNullOrWhiteSpace(q))
        {
            // The search text has its LIKE wildcards escaped with a backslash to match the "\\"
            // escape argument, so "50%" matches a literal percent sign; the pattern is matched
            // anywhere in number, bulk name, bulk code or any line's item name or code.
            var like = $"%{PortableQueries.LikeEscape(q.Trim())}%";
            qry = qry.Where(p => EF.Functions.Like(p.Number, like, "\\") || EF.Functions.Like(p.BulkName, like, "\\")
                || EF.Functions.Like(p.BulkCode, like, "\\")
                || p.Lines.Any(l => EF.Functions.Like(l.ItemName, like, "\\") || EF.Functions.Like(l.ItemCode, like, "\\")));
        }
        // Ordering and projection run in memory: newest date first, then latest created.
        var list = await qry.ToListAsync();
        // Wastage percent is wastage over bulk quantity: bulk 25 with wastage 0.5 gives 2.00, and
        // a bulk quantity of 0 gives 0 instead of dividing.
        var rows = list.OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc)
            .Select(p => new { p.Id, p.Number, p.Date, status = p.Status.ToString(),
                p.BulkItemId, p.BulkCode, p.BulkName, p.BulkUnitCode,
                p.BulkQty, p.PackedQty, p.WastageQty,
                wastagePercent = p.BulkQty > 0 ? Math.Round(p.WastageQty / p.BulkQty * 100, 2) : 0m,
                p.TotalPacks, p.BulkUnitCost, p.BulkValue,
                p.PackingCost, p.TotalCost,
                p.MfgDate, p.ExpiryDate, p.Remarks, p.CancelReason,
                packs = string.Join(", ", p.Lines.OrderBy(l => l.LineNo).Select(l => $"{l.ItemName} × {l.Qty:0.###}")) })
            .ToList();
        // Without a page the caller gets a plain array; with one, the status counts and column
        // totals are added.
        if (page is null) return Ok(rows);
        // Status is compared by its enum name, so every status other than Cancelled counts as
        // live, and the totals cover live entries only.
        var live = rows.Where(r => r.status != "Cancelled").ToList();
        return Ok(Paging.ToPage(rows, page, size, sort, desc,
            new Dictionary<string, int> { ["live"] = live.Count, ["cancelled"] = rows.Count - live.Count },
            Paging.SumOf(live, "bulkQty", "packedQty", "wastageQty", "totalPacks", "bulkValue", "packingCost", "totalCost")));
    }

    /// <summary>Pack lines of the posted re-packs in the period, one row per line with its cost, value,
    /// sale value and margin at the line's selling rate. Narrowed by bulk item, pack item and search text;
    /// paged with totals when a page is asked for.</summary>
    [HttpGet("lines"), Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> Lines([FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] Guid? bulkItemId,
        [FromQuery] Guid? itemId, [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null,
        [FromQuery] bool desc = false, [FromQuery] string? q = null)
    {
        // Unlike List, only Posted entries are read, so lines of cancelled repacks never appear.
        var (f, t) = Range(from, to);
        var entries = _db.RepackEntries.AsNoTracking()
            .Where(p => p.BranchId == Branch && p.Date >= f && p.Date <= t && p.Status == DocumentStatus.Posted);
        if (bulkItemId is not null) { var bid = bulkItemId.Value; entries = entries.Where(p => p.BulkItemId == bid); }
        // The date, status and bulk filters run in the database; the item and text filters below
        // run on the joined rows in memory.
        var rows = await entries
            .Join(_db.RepackLines.AsNoTracking(),
                d => d.Id, l => l.DocumentId,
                (d, l) => new { d.Id, d.Number, d.Date, d.BulkCode, d.BulkName, d.BulkUnitCode, line = l })
            .ToListAsync();
        if (itemId is not null) { var iid = itemId.Value; rows = rows.Where(x => x.line.ItemId == iid).ToList(); }
        // The search here is a case-insensitive Contains rather than LIKE, and it also matches the
        // lot barcode, with a null lot barcode read as empty.
        if (!string.IsNullOrWhiteSpace(q))
        {
            var s = q.Trim();
            rows = rows.Where(x => x.Number.Contains(s, StringComparison.OrdinalIgnoreCase)
                || x.BulkName.Contains(s, StringComparison.OrdinalIgnoreCase)
                || x.line.ItemName.Contains(s, StringComparison.OrdinalIgnoreCase) || x.line.ItemCode.Contains(s, StringComparison.OrdinalIgnoreCase)
                || (x.line.LotBarcode ?? "").Contains(s, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Sale value is quantity times the line's selling price, and margin is that minus the line
        // value: 10 packs at 55 with a value of 480 give a sale value of 550 and a margin of 70.
        var list = rows
            .OrderByDescending(x => x.Date).ThenByDescending(x => x.Number).ThenBy(x => x.line.LineNo)
            .Select(x => new
            {
                id = x.line.Id, documentId = x.Id, x.Number,
                x.Date, x.BulkCode, x.BulkName, x.BulkUnitCode,
                x.line.ItemId, x.line.ItemCode, x.line.ItemName,
                x.line.UnitCode, x.line.PackSize,
                x.line.Qty, x.line.BulkQty,
                x.line.UnitCost, x.line.Value, x.line.Mrp, x.line.SalePrice,
                saleValue = Math.Round(x.line.Qty * x.line.SalePrice, 2),
                margin = Math.Round(x.line.Qty * x.line.SalePrice - x.line.Value, 2),
                x.line.LotBarcode, x.line.LabelsPrinted
            })
            .ToList();
        // The totals sum quantity, bulk quantity, value, sale value and margin over every filtered
        // line.
        if (page is null) return Ok(list);
        return Ok(Paging.ToPage(list, page, size, sort, desc, null,
            Paging.SumOf(list, "qty", "bulkQty", "value", "saleValue", "margin")));
    }

    /// <summary>The label queue of a re-pack: one row per pack line with the barcode it prints (the lot
    /// barcode, else the item's first barcode, else its code) and the labels still pending;
    /// <c>POST labels/printed</c> records a print.</summary>
    [HttpGet("{id:guid}/labels"), Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> Labels(Guid id)
    {
        // Branch-scoped like Get; another branch's entry answers 404.
        var d = await _db.RepackEntries.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        if (d is null) return NotFound(new { error = "Repack entry not found." });

        var ids = d.Lines.Select(l => l.ItemId).ToList();
        // Items supply barcode, local name, brand, size and wholesale price; a line whose item is
        // not found gets nulls and a wholesale price of 0.
        var items = await _db.Items.AsNoTracking().Include(i => i.Barcodes)
            .Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        // The whole Lookups table is loaded to turn brand and size ids into names.
        var look = await _db.Lookups.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name);
        return Ok(d.Lines.OrderBy(l => l.LineNo).Select(l =>
        {
            items.TryGetValue(l.ItemId, out var i);
            return new
            {
                // Supplier fields are always null and price tiers always empty for repack labels;
                // landing cost and rate both carry the line's unit cost.
                lineId = l.Id, number = d.Number, date = d.Date, supplier = (string?)null, supplierCode = (string?)null,
                itemId = l.ItemId, code = l.ItemCode, name = l.ItemName,
                localName = i?.LocalName,
                brand = i?.BrandId is { } b ? look.GetValueOrDefault(b) : null,
                size = i?.SizeId is { } sz ? look.GetValueOrDefault(sz) : null,
                unit = l.UnitCode, barcode = l.LotBarcode ?? i?.Barcodes.FirstOrDefault()?.Barcode ?? l.ItemCode, l.LotBarcode,
                l.BatchNo, expiryDate = d.ExpiryDate, mfgDate = d.MfgDate,
                l.Mrp, l.SalePrice, wholesalePrice = i?.WholesalePrice ?? 0m,
                landingCost = l.UnitCost, rate = l.UnitCost,
                l.Qty, printed = l.LabelsPrinted,
                pending = Math.Max(0m, l.Qty - l.LabelsPrinted),
                retailTiers = Array.Empty<object>(), wholesaleTiers = Array.Empty<object>()
            };
        }));
    }

    /// <summary>Record printed pack labels against their lines and, where a line has one, its batch.</summary>
    public sealed record PrintedLine(Guid LineId, decimal Count);
    public sealed record PrintedDto(IReadOnlyList<PrintedLine> Lines);

    /// <summary>
    /// Printing adds to counters rather than setting them, so repeated calls accumulate.
    /// </summary>
    [HttpPost("labels/printed"), Permission("stock.repack", PermissionAction.View)]
    public async Task<IActionResult> Printed(PrintedDto dto)
    {
        var ids = dto.Lines.Select(l => l.LineId).ToList();
        // Lines are loaded tracked, so the increments below are written by SaveChanges.
        var lines = await _db.RepackLines.Where(l => ids.Contains(l.Id)).ToListAsync();

        var docIds = lines.Select(l => l.DocumentId).Distinct().ToList();
        // Only lines whose entry belongs to the caller's branch are updated; other ids are skipped
        // without an error.
        var own = await _db.RepackEntries.Where(d => docIds.Contains(d.Id) && d.BranchId == Branch)
            .Select(d => d.Id).ToListAsync();
        // Batches are loaded tracked, so a line's batch counter can rise with it.
        var batchIds = lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value).ToList();
        var batches = await _db.Batches.Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id);

        // Counts of 0 or less are skipped; repeated lines add up, so two entries of 3 for one line
        // add 6, and lines sharing a batch all add to that batch.
        foreach (var p in dto.Lines.Where(p => p.Count > 0))
        {
            var l = lines.FirstOrDefault(x => x.Id == p.LineId);
            if (l is null || !own.Contains(l.DocumentId)) continue;
            l.LabelsPrinted += p.Count;
            if (l.BatchId is { } bid && batches.TryGetValue(bid, out var batch))
                batch.LabelsPrinted += p.Count;
        }
        // One save for all lines and batches; the reply is 204 even when nothing matched.
        await _db.SaveChangesAsync();
        return NoContent();
    }
}
