/*
 * Serves the stores screens: item lookups with branch stock, bill-of-material upkeep, and the
 * Production, Goods Inward, Goods Issue and Damage documents of the caller's branch, plus the
 * receipt of transfers sent from other branches. Reads go straight to the database context. Stock
 * is summed from stock movements rather than read from a stored balance. Posting, cancelling and
 * receiving go to StoresService, and any PostingException it throws is returned as a 422 carrying
 * its message. Almost every query is scoped by the Branch taken from the request context, so a
 * branch must be set before these endpoints can answer.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>Goods Inward/Outward, damage, production and branch transfers.</summary>
[ApiController]
[Authorize]
[Route("api/stores")]
public sealed class StoresController : ControllerBase
{
    private readonly BririVexDbContext db;
    private readonly IRequestContext ctx;
    private readonly StoresService svc;

    public StoresController(BririVexDbContext db, IRequestContext ctx, StoresService stores)
    {
        this.db = db;
        this.ctx = ctx;
        this.svc = stores;
    }

    /// <summary>
    /// The ! only silences the compiler. .Value throws InvalidOperationException when the request
    /// context holds no company or branch, so any endpoint that reads Company or Branch fails on
    /// such a request instead of running without a scope.
    /// </summary>
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;

    /// <summary>
    /// Both helpers return the body shape { message }. A malformed request gets 400, while a rule
    /// rejected by the posting service gets 422, so clients can tell the two apart.
    /// </summary>
    private IActionResult Bad(string msg) => BadRequest(new { message = msg });
    private IActionResult Fail(PostingException e) => UnprocessableEntity(new { message = e.Message });

    [HttpGet("branches")]
    public async Task<IActionResult> Branches()
    {
        // All branches are loaded and sorted in memory: the head office comes first, then the rest
        // by name. The current flag marks the branch of the request.
        var list = await db.Branches.AsNoTracking().ToListAsync();
        return Ok(list.OrderByDescending(b => b.IsHeadOffice).ThenBy(b => b.Name)
            .Select(b => new { b.Id, b.Code, b.Name, current = b.Id == Branch }));
    }

    /// <summary>Item master lookup for Goods Inward/Outward.</summary>
    [HttpGet("items")]
    public async Task<IActionResult> Items([FromQuery] string? q, [FromQuery] int take = 40)
    {
        // Only active items are offered in the picker.
        var query = db.Items.AsNoTracking().Where(i => i.IsActive);
        if (!string.IsNullOrWhiteSpace(q))
        {
            query = query.WhereMatches(q.Trim());
        }

        // Ordering comes before Take, so the result is the first N items by name. take is clamped,
        // so 0 gives 1 row and 500 gives 200.
        var list = await query.OrderBy(i => i.Name).Take(Math.Clamp(take, 1, 200)).ToListAsync();
        return Ok(await DescribeAsync(list, withBatches: false));
    }

    /// <summary>
    /// Find a single item from a scanned code: item code, item barcode, or lot barcode.
    /// When the code is a lot barcode, its batch is returned straight away.
    /// </summary>
    [HttpGet("item-lookup")]
    public async Task<IActionResult> Lookup([FromQuery] string code)
    {
        // A missing query value turns into an empty string, which gets the 400 below instead of a
        // null dereference.
        code = (code ?? "").Trim();
        if (code.Length == 0)
        {
            return Bad("Enter an item code.");
        }

        Guid? batchId = null;
        // Matches are tried in a fixed order: an active item by code, then an item barcode, then a
        // batch lot barcode. Only the last match fills batchId, so the client can preselect that
        // batch.
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Code == code && i.IsActive);
        if (item is null)
        {
            var bc = await db.ItemBarcodes.AsNoTracking().FirstOrDefaultAsync(b => b.Barcode == code);
            if (bc is not null)
            {
                item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == bc.ItemId);
            }
        }

        if (item is null)
        {
            var lot = await db.Batches.AsNoTracking().FirstOrDefaultAsync(b => b.LotBarcode == code);
            if (lot is not null)
            {
                item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == lot.ItemId);
                batchId = lot.Id;
            }
        }

        if (item is null)
        {
            return NotFound(new { message = $"No item with code or barcode {code}." });
        }

        // DescribeAsync returns one entry per item passed in, so [0] always exists here. The with
        // expression copies the record with BatchId set, and BatchId stays null unless a lot
        // barcode matched.
        var info = (await DescribeAsync(new List<Item> { item }, withBatches: true))[0];
        return Ok(info with { BatchId = batchId });
    }

    /// <summary>The item's master data as the Item Information window shows it.</summary>
    [HttpGet("item/{id:guid}")]
    public async Task<IActionResult> ItemInfo(Guid id)
    {
        // The item is found by id without the IsActive filter that the picker uses.
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id);
        if (item is null)
        {
            return NotFound(new { message = "Item not found." });
        }

        return Ok((await DescribeAsync(new List<Item> { item }, withBatches: true))[0]);
    }

    /// <summary>
    /// Builds the lookup cards for a list of items with a fixed number of queries, however long the
    /// list is, and then joins the results in memory item by item. When withBatches is false, the
    /// conversion and batch queries are skipped, so Units holds only the base unit and Batches is
    /// empty.
    /// </summary>
    private async Task<List<ItemInfoDto>> DescribeAsync(List<Item> items, bool withBatches)
    {
        var ids = items.Select(i => i.Id).ToList();
        // Every unit is loaded, because the base units and the conversion units may be any units.
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);

        // Both balances come from the one ledger: the branch figure sums all of the
        // item's movements here, each batch figure sums that batch's movements.
        var moves = await db.StockMovements.AsNoTracking()
            .Where(m => m.BranchId == Branch && ids.Contains(m.ItemId))
            .Select(m => new { m.ItemId, m.BatchId, m.InQty, m.OutQty })
            .ToListAsync();

        // [] gives an empty list, so the per-item filters below simply find nothing.
        var conv = withBatches
            ? await db.ItemUnitConversions.AsNoTracking().Where(c => ids.Contains(c.ItemId)).ToListAsync()
            : [];
        var batches = withBatches
            ? await db.Batches.AsNoTracking().Where(b => ids.Contains(b.ItemId)).ToListAsync()
            : [];
        var barcodes = await db.ItemBarcodes.AsNoTracking().Where(b => ids.Contains(b.ItemId)).ToListAsync();

        return [.. items.Select(i =>
        {
            // These are the item's movements in this branch, reused for both the item total and
            // each batch total.
            var mine = moves.Where(m => m.ItemId == i.Id).ToList();
            // The base unit always comes first, with factor 1. If its code is missing from the
            // units table, it is shown as NOS.
            List<UnitInfo> unitList =
            [
                new(i.UnitId, units.GetValueOrDefault(i.UnitId, "NOS"), 1m),
            ];
            // Conversion rows for the base unit and rows with a non-positive factor are left out,
            // so the base unit appears only once and every listed factor is usable. An unknown
            // unit code is shown as ?.
            unitList.AddRange(conv
                .Where(c => c.ItemId == i.Id && c.UnitId != i.UnitId && c.Factor > 0)
                .Select(c => new UnitInfo(c.UnitId, units.GetValueOrDefault(c.UnitId, "?"), c.Factor)));

            // A batch's stock is the sum of In minus Out over its movements here. For example, In
            // 10 and Out 4 give 6, and a batch with no movements shows 0. Batches are sorted by
            // expiry, and those with no expiry go last because of DateOnly.MaxValue.
            var batchList = batches.Where(b => b.ItemId == i.Id)
                .Select(b => new BatchInfo(
                    b.Id, b.BatchNo, b.LotBarcode, b.Mrp, b.LandingCost, b.MfgDate, b.ExpiryDate,
                    mine.Where(m => m.BatchId == b.Id).Sum(m => m.InQty - m.OutQty)))
                .OrderBy(b => b.ExpiryDate ?? DateOnly.MaxValue)
                .ToList();

            // The landing cost falls back to the purchase price when it is zero or negative. Stock
            // sums every movement of the item, including those with no batch. Barcode is the first
            // row found, with no ordering, when an item has several.
            return new ItemInfoDto(
                i.Id, i.Code, i.Name, i.LocalName, units.GetValueOrDefault(i.UnitId, "NOS"), i.UnitId,
                i.Mrp, i.SalePrice, i.LandingCost > 0 ? i.LandingCost : i.PurchasePrice,
                mine.Sum(m => m.InQty - m.OutQty),
                i.TrackBatches, i.TrackExpiry,
                barcodes.FirstOrDefault(b => b.ItemId == i.Id)?.Barcode,
                unitList, batchList);
        })];
    }
    /// <summary>
    /// Factor multiplies a quantity in this unit to get base units, as Bom does when it computes
    /// baseQtyPerUnit.
    /// </summary>
    public sealed record UnitInfo(Guid UnitId, string Code, decimal Factor);

    public sealed record BatchInfo(
        Guid Id, string? BatchNo, string? LotBarcode, decimal Mrp, decimal LandingCost,
        DateOnly? MfgDate, DateOnly? ExpiryDate, decimal Stock);

    public sealed record ItemInfoDto(
        Guid Id, string Code, string Name, string? LocalName, string UnitCode, Guid UnitId,
        decimal Mrp, decimal SalePrice, decimal LandingCost, decimal Stock,
        bool TrackBatches, bool TrackExpiry, string? Barcode,
        List<UnitInfo> Units, List<BatchInfo> Batches,
        Guid? BatchId = null);

    /// <summary>Every finished item's recipe.</summary>
    [HttpGet("bom")]
    [Permission("master.bom", PermissionAction.View)]
    public async Task<IActionResult> BomList()
    {
        // All recipe rows are loaded, one row per component, and then grouped by finished item in
        // memory.
        var all = await db.BillOfMaterials.AsNoTracking().ToListAsync();
        // The finished and component ids are merged, so the names come from a single item query.
        var ids = all.Select(r => r.FinishedItemId).Concat(all.Select(r => r.ComponentItemId)).Distinct().ToList();
        var items = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);

        // A row's own unit is used when set, and shows as empty if that unit is unknown. Otherwise
        // the component's base unit is used, falling back to NOS. A missing item gives an empty
        // string.
        string UnitOf(Guid? id, Item? i) => id.HasValue
            ? units.GetValueOrDefault(id.Value, "")
            : (i is null ? "" : units.GetValueOrDefault(i.UnitId, "NOS"));

        return Ok(all.GroupBy(r => r.FinishedItemId)
            .Select(g =>
            {
                // TryGetValue leaves f null when the item no longer exists, so code and name come
                // out null instead of throwing.
                items.TryGetValue(g.Key, out var f);
                var comps = g.Select(r =>
                    {
                        items.TryGetValue(r.ComponentItemId, out var c);
                        return new { r.ComponentItemId, code = c?.Code, name = c?.Name, r.Qty, unitCode = UnitOf(r.UnitId, c) };
                    })
                    .OrderBy(c => c.name)
                    .ToList();
                // SaveBom writes the same OutputQty onto every row of a recipe, so the first row
                // stands for the whole group. id repeats finishedItemId so grids can key on it.
                return new
                {
                    id = g.Key,
                    finishedItemId = g.Key,
                    code = f?.Code,
                    name = f?.Name,
                    unitCode = f is null ? "" : units.GetValueOrDefault(f.UnitId, "NOS"),
                    outputQty = g.First().OutputQty,
                    componentCount = comps.Count,
                    componentsText = string.Join(", ", comps.Select(c => $"{c.name} × {c.Qty:0.###} {c.unitCode}")),
                    components = comps,
                };
            })
            .OrderBy(x => x.name));
    }

    [HttpGet("bom/{finishedItemId:guid}")]
    public async Task<IActionResult> Bom(Guid finishedItemId)
    {
        // An item with no recipe gets an empty component list, not a 404.
        var lines = await db.BillOfMaterials.AsNoTracking().Where(b => b.FinishedItemId == finishedItemId).ToListAsync();

        var ids = lines.Select(r => r.ComponentItemId).ToList();
        var items = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id);
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);
        var conv = await db.ItemUnitConversions.AsNoTracking().Where(c => ids.Contains(c.ItemId)).ToListAsync();

        // Output defaults to 1 when there are no rows or the stored value is not positive, so the
        // division below never divides by zero.
        var output = lines.Count > 0 && lines[0].OutputQty > 0 ? lines[0].OutputQty : 1m;

        return Ok(new
        {
            finishedItemId,
            outputQty = output,
            components = lines.Where(r => items.ContainsKey(r.ComponentItemId))
                .Select(r =>
                {
                    var i = items[r.ComponentItemId];
                    // The row's unit is used, or the base unit when none is set. The factor is 1
                    // for the base unit and also when no conversion row exists for the chosen
                    // unit.
                    var u = r.UnitId ?? i.UnitId;
                    var factor = u == i.UnitId
                        ? 1m
                        : (conv.FirstOrDefault(c => c.ItemId == i.Id && c.UnitId == u)?.Factor ?? 1m);
                    return new
                    {
                        itemId = i.Id,
                        i.Code,
                        i.Name,
                        r.Qty,
                        unitId = r.UnitId ?? i.UnitId,
                        unitCode = units.GetValueOrDefault(r.UnitId ?? i.UnitId, "NOS"),
                        baseUnitCode = units.GetValueOrDefault(i.UnitId, "NOS"),
                        factor,
                        baseQtyPerUnit = Math.Round(r.Qty * factor / output, 6),
                    };
                })
                .OrderBy(c => c.Name),
        });
    }

    public sealed record BomComponentDto(Guid ItemId, decimal Qty, Guid? UnitId = null);
    public sealed record BomDto(decimal OutputQty, List<BomComponentDto> Components);

    [HttpPut("bom/{finishedItemId:guid}")]
    [Permission("master.bom", PermissionAction.Edit)]
    public async Task<IActionResult> SaveBom(Guid finishedItemId, BomDto d)
    {
        // Each check returns at the first failure, in this order: finished item exists, components
        // present, quantities, output, self-reference, duplicates, components exist, direct cycle.
        if (!await db.Items.AnyAsync(i => i.Id == finishedItemId))
        {
            return Bad("Choose the finished item (FG Name).");
        }

        // A null component list counts as empty, and rows with an empty item id are dropped before
        // any check.
        var comps = (d.Components ?? new List<BomComponentDto>()).Where(c => c.ItemId != Guid.Empty).ToList();
        if (comps.Count == 0)
        {
            return Bad("Add at least one raw material / component.");
        }

        if (comps.Any(c => c.Qty <= 0))
        {
            return Bad("Raw material qty should not be empty or zero.");
        }

        if (d.OutputQty <= 0)
        {
            return Bad("Finished quantity must be greater than zero.");
        }

        if (comps.Any(c => c.ItemId == finishedItemId))
        {
            return Bad("The finished item cannot be its own component.");
        }

        // A repeated component is rejected rather than merged, because each component maps to
        // exactly one stored row.
        if (comps.GroupBy(c => c.ItemId).Any(g => g.Count() > 1))
        {
            return Bad("A component is listed twice. Combine the quantities.");
        }

        var compIds = comps.Select(c => c.ItemId).ToList();
        // The duplicate check above makes compIds distinct, so the count matches only when every
        // component exists.
        var found = await db.Items.CountAsync(i => compIds.Contains(i.Id));
        if (found != compIds.Count)
        {
            return Bad("A component item does not exist.");
        }

        // This rejects the save when any component already has a recipe that uses this finished
        // item as a direct component.
        if (await db.BillOfMaterials.AnyAsync(b => compIds.Contains(b.FinishedItemId) && b.ComponentItemId == finishedItemId))
        {
            return Bad("Circular BOM: one of the components is made from this finished item.");
        }

        // The rows are tracked so the edits below are saved. existing serves as a leftover list:
        // each matched row is taken out, and whatever remains is removed.
        var existing = await db.BillOfMaterials.Where(b => b.FinishedItemId == finishedItemId).ToListAsync();

        foreach (var c in comps)
        {
            var row = existing.FirstOrDefault(o => o.ComponentItemId == c.ItemId);
            if (row is null)
            {
                row = new BillOfMaterial { CompanyId = Company, FinishedItemId = finishedItemId, ComponentItemId = c.ItemId };
                db.BillOfMaterials.Add(row);
            }
            else
            {
                existing.Remove(row);
            }

            // Every row gets the request's OutputQty, which keeps the rule that BomList and Bom
            // rely on when they read the first row.
            row.Qty = c.Qty;
            row.UnitId = c.UnitId;
            row.OutputQty = d.OutputQty;
        }

        foreach (var stale in existing)
        {
            db.BillOfMaterials.Remove(stale);
        }

        // One SaveChanges applies the adds, updates and deletes together.
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("bom/{finishedItemId:guid}")]
    [Permission("master.bom", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteBom(Guid finishedItemId)
    {
        // A finished item with no rows gets a 404, so deleting twice does not silently succeed.
        var lines = await db.BillOfMaterials.Where(b => b.FinishedItemId == finishedItemId).ToListAsync();
        if (lines.Count == 0)
        {
            return NotFound(new { message = "BOM not found." });
        }

        db.BillOfMaterials.RemoveRange(lines);
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>
    /// The Production documents of this branch: finished items made from BOM components.
    /// </summary>
    [HttpGet("production")]
    [Permission("stock.production", PermissionAction.View)]
    public async Task<IActionResult> Productions(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery] string? q = null)
    {
        // With no dates given, the list covers the last 30 days up to today.
        var (f, t) = Range(from, to);
        var query = db.ProductionEntries.AsNoTracking()
            .Include(p => p.Lines)
            .Where(p => p.BranchId == Branch && p.Date >= f && p.Date <= t);
        if (!string.IsNullOrWhiteSpace(q))
        {
            var like = $"%{PortableQueries.LikeEscape(q.Trim())}%";
            // The escaped text is wrapped in %, and backslash is given as the LIKE escape
            // character, so the search matches anywhere in the number, item name, item code or
            // batch number.
            query = query.Where(p => EF.Functions.Like(p.Number, like, "\\") || EF.Functions.Like(p.ItemName, like, "\\")
                                     || EF.Functions.Like(p.ItemCode, like, "\\")
                                     || (p.BatchNo != null && EF.Functions.Like(p.BatchNo, like, "\\")));
        }

        var list = await query.ToListAsync();
        // The whole filtered set is loaded and sorted in memory, newest date first and then by
        // creation time.
        var rows = list.OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc)
            .Select(p => new
            {
                p.Id, p.Number, p.Date, status = p.Status.ToString(),
                p.FinishedItemId, p.ItemCode, p.ItemName, p.UnitCode,
                p.Qty, p.ComponentCost, p.OtherCost, p.TotalCost, p.UnitCost,
                p.BatchNo, p.LotBarcode, p.MfgDate, p.ExpiryDate, p.Remarks, p.CancelReason,
                components = string.Join(", ",
                    p.Lines.OrderBy(l => l.LineNo).Select(l => $"{l.ItemName} {l.Qty:0.###}")),
            })
            .ToList();
        // Without page, a plain array is returned. With page, Paging.ToPage also gets the live and
        // cancelled counts and the sums of the non-cancelled rows.
        if (page is null)
        {
            return Ok(rows);
        }

        // Totals are summed over the rows that are not cancelled.
        var live = rows.Where(r => r.status != "Cancelled").ToList();
        return Ok(Paging.ToPage(rows, page, size, sort, desc,
            new Dictionary<string, int> { ["live"] = live.Count, ["cancelled"] = rows.Count - live.Count },
            Paging.SumOf(live, "qty", "componentCost", "otherCost", "totalCost")));
    }

    [HttpGet("production/{id:guid}")]
    [Permission("stock.production", PermissionAction.View)]
    public async Task<IActionResult> Production(Guid id)
    {
        // Production is scoped to this branch, so another branch's id gives 404.
        var p = await db.ProductionEntries.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        if (p is null)
        {
            return NotFound();
        }

        var fg = await db.Items.AsNoTracking().FirstOrDefaultAsync(i => i.Id == p.FinishedItemId);
        var bc = await db.ItemBarcodes.AsNoTracking().Where(b => b.ItemId == p.FinishedItemId).Select(b => b.Barcode).FirstOrDefaultAsync();
        // The entity is untracked, so reordering Lines only shapes the response and changes
        // nothing stored.
        p.Lines = p.Lines.OrderBy(l => l.LineNo).ToList();
        return Ok(new
        {
            doc = p,
            item = fg is null ? null : new
            {
                fg.Code, fg.Name, fg.LocalName, fg.Mrp, fg.SalePrice, barcode = bc,
            },
        });
    }

    [HttpPost("production")]
    [Permission("stock.production", PermissionAction.Create)]
    public async Task<IActionResult> PostProduction(ProductionRequest r)
    {
        try
        {
            // Only the identifiers and costs set during posting are returned, and the client
            // fetches the full document separately.
            var doc = await svc.PostProductionAsync(Company, Branch, r);
            return Ok(new { doc.Id, doc.Number, doc.UnitCost, doc.TotalCost, doc.LotBarcode, doc.BatchNo });
        }
        catch (PostingException e)
        {
            return Fail(e);
        }
    }

    [HttpPost("production/{id:guid}/cancel")]
    [Permission("stock.production", PermissionAction.Delete)]
    public async Task<IActionResult> CancelProduction(Guid id, CancelRequest r)
    {
        try
        {
            // r?.Reason lets a missing body cancel with no reason, and the service decides whether
            // that is allowed.
            await svc.CancelProductionAsync(Company, Branch, id, r?.Reason);
            return NoContent();
        }
        catch (PostingException e)
        {
            return Fail(e);
        }
    }

    /// <summary>
    /// Goods Inward and Goods Issue share the stock.transfer permission, while Damage has its own.
    /// </summary>
    [HttpGet("inward")]
    [Permission("stock.transfer", PermissionAction.View)]
    public Task<IActionResult> InwardList(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery] string? q = null)
        => DocList(StoreDocKind.GoodsInward, from, to, new ListPage(page, size, sort, desc, q));

    [HttpGet("issues")]
    [Permission("stock.transfer", PermissionAction.View)]
    public Task<IActionResult> IssueList(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery] string? q = null)
        => DocList(StoreDocKind.GoodsIssue, from, to, new ListPage(page, size, sort, desc, q));

    [HttpGet("damage")]
    [Permission("stock.damage", PermissionAction.View)]
    public Task<IActionResult> DamageList(
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int? page = null, [FromQuery] int? size = null, [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery] string? q = null)
        => DocList(StoreDocKind.Damage, from, to, new ListPage(page, size, sort, desc, q));

    [HttpGet("inward/{id:guid}")]
    [Permission("stock.transfer", PermissionAction.View)]
    public Task<IActionResult> InwardGet(Guid id) => DocGet(StoreDocKind.GoodsInward, id);
    [HttpGet("issues/{id:guid}")]
    [Permission("stock.transfer", PermissionAction.View)]
    public Task<IActionResult> IssueGet(Guid id) => DocGet(StoreDocKind.GoodsIssue, id);
    [HttpGet("damage/{id:guid}")]
    [Permission("stock.damage", PermissionAction.View)]
    public Task<IActionResult> DamageGet(Guid id) => DocGet(StoreDocKind.Damage, id);

    [HttpPost("inward")]
    [Permission("stock.transfer", PermissionAction.Create)]
    public Task<IActionResult> InwardPost(DocBody b) => DocPost(StoreDocKind.GoodsInward, b);
    [HttpPost("issues")]
    [Permission("stock.transfer", PermissionAction.Create)]
    public Task<IActionResult> IssuePost(DocBody b) => DocPost(StoreDocKind.GoodsIssue, b);
    [HttpPost("damage")]
    [Permission("stock.damage", PermissionAction.Create)]
    public Task<IActionResult> DamagePost(DocBody b) => DocPost(StoreDocKind.Damage, b);

    [HttpPost("inward/{id:guid}/cancel")]
    [Permission("stock.transfer", PermissionAction.Delete)]
    public Task<IActionResult> InwardCancel(Guid id, CancelRequest r) => DocCancel(StoreDocKind.GoodsInward, id, r);
    [HttpPost("issues/{id:guid}/cancel")]
    [Permission("stock.transfer", PermissionAction.Delete)]
    public Task<IActionResult> IssueCancel(Guid id, CancelRequest r) => DocCancel(StoreDocKind.GoodsIssue, id, r);
    [HttpPost("damage/{id:guid}/cancel")]
    [Permission("stock.damage", PermissionAction.Delete)]
    public Task<IActionResult> DamageCancel(Guid id, CancelRequest r) => DocCancel(StoreDocKind.Damage, id, r);

    private async Task<IActionResult> DocList(StoreDocKind kind, DateOnly? from, DateOnly? to, ListPage pg)
    {
        // The default range is the same as in Productions. Kind keeps each document type in its
        // own list even though all three share one table.
        var (f, t) = Range(from, to);
        var query = db.StoreDocuments.AsNoTracking().Include(d => d.Lines)
            .Where(d => d.BranchId == Branch && d.Kind == kind && d.Date >= f && d.Date <= t);
        if (!string.IsNullOrWhiteSpace(pg.Q))
        {
            var like = $"%{PortableQueries.LikeEscape(pg.Q.Trim())}%";
            // The search also matches when any line's item name contains the text.
            query = query.Where(d => EF.Functions.Like(d.Number, like, "\\")
                                     || (d.Remarks != null && EF.Functions.Like(d.Remarks, like, "\\"))
                                     || d.Lines.Any(l => EF.Functions.Like(l.ItemName, like, "\\")));
        }

        var list = await query.ToListAsync();

        // All branch names are loaded to label the other branch. A name that is missing shows as
        // null.
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name);
        // Linked transfers are fetched in one query instead of once per document.
        var transferIds = list.Where(d => d.TransferId.HasValue).Select(d => d.TransferId!.Value).ToList();
        var transfers = await db.StockTransfers.AsNoTracking().Where(x => transferIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id);

        var rows = list.OrderByDescending(d => d.Date).ThenByDescending(d => d.CreatedAtUtc)
            .Select(d => new
            {
                d.Id, d.Number, d.Date, status = d.Status.ToString(),
                d.Reason, d.Remarks, d.CancelReason,
                otherBranch = d.OtherBranchId.HasValue ? branches.GetValueOrDefault(d.OtherBranchId.Value) : null,
                transferNumber = d.TransferId.HasValue ? transfers.GetValueOrDefault(d.TransferId.Value)?.Number : null,
                transferState = d.TransferId.HasValue && transfers.TryGetValue(d.TransferId.Value, out var tr)
                    ? (tr.Status == DocumentStatus.Cancelled ? "Cancelled" : tr.Received ? "Received" : "In transit")
                    : null,
                items = d.Lines.Count, d.TotalQty, d.TotalValue,
                damageQty = d.Lines.Where(l => l.Reason == "Damage").Sum(l => l.Qty),
                expiryQty = d.Lines.Where(l => l.Reason == "Expiry").Sum(l => l.Qty),
                itemsText = string.Join(", ", d.Lines.OrderBy(l => l.LineNo).Select(l => $"{l.ItemName} {l.Qty:0.###}")),
            })
            .ToList();
        if (pg.Page is null)
        {
            return Ok(rows);
        }

        var live = rows.Where(r => r.status != "Cancelled").ToList();
        return Ok(Paging.ToPage(rows, pg.Page, pg.Size, pg.Sort, pg.Desc,
            new Dictionary<string, int> { ["live"] = live.Count, ["cancelled"] = rows.Count - live.Count },
            Paging.SumOf(live, "totalQty", "totalValue", "damageQty", "expiryQty")));
    }

    private async Task<IActionResult> DocGet(StoreDocKind kind, Guid id)
    {
        // Kind must match as well, so asking for a damage id through the inward route gives 404.
        var d = await db.StoreDocuments.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.Kind == kind && x.BranchId == Branch);
        if (d is null)
        {
            return NotFound();
        }
        d.Lines = d.Lines.OrderBy(l => l.LineNo).ToList();
        // batchNos maps each line's batch id to its batch number so the client can label the
        // lines.
        var batchIds = d.Lines.Where(l => l.BatchId.HasValue).Select(l => l.BatchId!.Value).ToList();
        var batches = await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.BatchNo);
        var other = d.OtherBranchId.HasValue ? (await db.Branches.AsNoTracking().FirstOrDefaultAsync(b => b.Id == d.OtherBranchId.Value))?.Name : null;
        return Ok(new { doc = d, otherBranch = other, batchNos = batches });
    }

    private async Task<IActionResult> DocPost(StoreDocKind kind, DocBody b)
    {
        try
        {
            // A missing Lines array becomes an empty one, and checking it is left to the posting
            // service.
            var doc = await svc.PostStoreDocAsync(Company, Branch,
                new StoreDocRequest(kind, b.Lines ?? Array.Empty<StoreLineRequest>(), b.Date, b.ToBranchId, b.Reason, b.Remarks));
            return Ok(new { doc.Id, doc.Number, doc.TotalQty, doc.TotalValue });
        }
        catch (PostingException e)
        {
            return Fail(e);
        }
    }

    private async Task<IActionResult> DocCancel(StoreDocKind kind, Guid id, CancelRequest r)
    {
        // This only checks that an entry of this kind exists before handing over to the service,
        // which raises any posting rule failure as a PostingException.
        if (!await db.StoreDocuments.AnyAsync(d => d.Id == id && d.Kind == kind))
        {
            return NotFound(new { message = "Entry not found." });
        }
        try
        {
            await svc.CancelStoreDocAsync(Company, Branch, id, r?.Reason);
            return NoContent();
        }
        catch (PostingException e)
        {
            return Fail(e);
        }
    }
    public sealed record DocBody(IReadOnlyList<StoreLineRequest> Lines, DateOnly? Date = null,
                                 Guid? ToBranchId = null, string? Reason = null, string? Remarks = null);
    public sealed record CancelRequest(string? Reason);

    public sealed record ListPage(int? Page, int? Size, string? Sort, bool Desc, string? Q);

    // ---- branch transfer ----

    /// <summary>
    /// Transfers addressed to this branch that have not been received yet, so the
    /// receiver can check them in rather than type everything again.
    /// </summary>
    [HttpGet("transfers/pending")]
    [Permission("stock.transfer", PermissionAction.View)]
    public async Task<IActionResult> Pending()
    {
        // Each pending transfer stores its lines as JSON, which is read back with the same
        // serializer options as StoresService.Json. A null result becomes an empty list.
        var list = await svc.PendingTransfersAsync(Branch);
        var branches = await db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name);
        return Ok(list.Select(t =>
        {
            var lines = System.Text.Json.JsonSerializer.Deserialize<List<TransferLine>>(t.LinesJson, StoresService.Json) ?? new();
            return new
            {
                t.Id, t.Number, t.Date,
                fromBranch = branches.GetValueOrDefault(t.FromBranchId),
                t.Remarks, items = lines.Count, totalQty = lines.Sum(l => l.Qty), totalValue = lines.Sum(l => Math.Round(l.Qty * l.UnitCost, 2)),
                lines,
            };
        }));
    }

    /// <summary>Records the receipt and posts it as a matching Goods Inward here.</summary>
    [HttpPost("transfers/{id:guid}/receive")]
    [Permission("stock.transfer", PermissionAction.Create)]
    public async Task<IActionResult> Receive(Guid id, ReceiveRequest r)
    {
        try
        {
            // r?. lets an empty body through with a null date and remarks, and the service chooses
            // what to use.
            var doc = await svc.ReceiveTransferAsync(Company, Branch, id, r?.Date, r?.Remarks);
            return Ok(new { doc.Id, doc.Number, doc.TotalQty, doc.TotalValue });
        }
        catch (PostingException e)
        {
            return Fail(e);
        }
    }

    public sealed record ReceiveRequest(DateOnly? Date, string? Remarks);

    private static (DateOnly From, DateOnly To) Range(DateOnly? from, DateOnly? to)
    {
        // The date comes from the server's local clock. The default start is always 30 days before
        // today, even when only to is given, and a from later than to gives an empty list.
        var today = DateOnly.FromDateTime(DateTime.Today);
        return (from ?? today.AddDays(-30), to ?? today);
    }
}
