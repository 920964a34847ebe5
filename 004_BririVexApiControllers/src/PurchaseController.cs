using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>The purchase pages' backing: form context, supplier basics, item lookup
/// (by code / barcode / batch-lot, with each packing's candidate costs + sale prices),
/// item history, the documents register with post, edit and cancel, and barcode-label
/// progress. Posting, edit and cancel each run through <see cref="PurchasePostingService"/>.</summary>
[ApiController]
[Authorize]
[Route("api/purchase")]
public sealed partial class PurchaseController(BririVexDbContext db, IRequestContext ctx,
                                       PurchasePostingService posting,
                                       StockService stock) : ControllerBase
{
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;

    /// <summary>Entry screen for a doc kind: purchase / return / order.</summary>
    private static string EntryScreen(PurchaseKind k) => k switch
    {
        PurchaseKind.Return => "purchase.return",
        PurchaseKind.Order => "purchase.order",
        _ => "purchase.entry"
    };

    /// <summary>Register screen for a doc kind. Orders manage on the Purchase Order page.</summary>
    private static string RegisterScreen(PurchaseKind k) => k switch
    {
        PurchaseKind.Return => "purchase.return-register",
        PurchaseKind.Order => "purchase.order",
        _ => "purchase.register"
    };

    private async Task<bool> Can(string screen, PermissionAction a)
        => (await PermissionCache.GetAsync(HttpContext.RequestServices, User.FindFirst("role")?.Value))
           .TryGetValue(screen, out var p) && PermissionAttribute.Allowed(p, a);

    private async Task<bool> CanAny(PermissionAction a, params string[] screens)
    {
        foreach (var s in screens) if (await Can(s, a)) return true;
        return false;
    }

    private ObjectResult Denied(string screen, PermissionAction a)
        => StatusCode(403, new { error = $"You do not have '{a}' rights on '{screen}'." });

    /// <summary>Form context: suppliers, price-list names and real locations — each list
    /// gated on its own setup rights.</summary>
    [HttpGet("context")]
    public async Task<IActionResult> Context()
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);

        var suppliers = !await CanAny(PermissionAction.Create, "supplier.create", "supplier.modify")
            ? null
            : await db.Parties.AsNoTracking()
                .Where(p => p.Type != PartyType.Customer && p.IsActive)
                .OrderBy(p => p.Name)
                .Select(p => new { p.Id, p.Code, p.Name, p.CreditPeriodDays })
                .ToListAsync();
        var priceLists = !await CanAny(PermissionAction.Create, "pricelist.create", "pricelist.modify")
            ? null
            : await db.PriceLists.AsNoTracking()
                .Where(p => p.IsActive)
                .OrderBy(p => p.Name)
                .Select(p => new { p.Id, p.Name })
                .ToListAsync();
        // Real inventory locations of the branch, the system one first.
        var locations = await db.StockLocations.AsNoTracking()
            .Where(l => l.ItemType == StockBucketType.Real && l.LocationType == StockLocationType.Inventory
                     && l.BranchId == Branch && l.IsActive)
            .OrderByDescending(l => l.IsSystem).ThenBy(l => l.Name)
            .Select(l => new { l.Id, l.Name, l.IsSystem }).ToListAsync();
        // Consignment source (driver) locations, for the form's source picker.
        var consignmentSources = await db.StockLocations.AsNoTracking()
            .Where(l => l.ItemType == StockBucketType.Real && l.Consignment
                     && l.LocationType == StockLocationType.Mobile
                     && l.BranchId == Branch && l.IsActive)
            .OrderBy(l => l.Name)
            .Select(l => new { l.Id, l.Name, l.LinkedUserId }).ToListAsync();
        // The caller's own permission set rides along with the form context.
        var perms = await PermissionCache.GetAsync(HttpContext.RequestServices, User.FindFirst("role")?.Value);
        var myPermissions = perms.ToDictionary(kv => kv.Key,
            kv => PermissionAttribute.Packed(kv.Value));
        return Ok(new { suppliers, priceLists, locations, consignmentSources, myPermissions });
    }

    /// <summary>Supplier basics for the entry form's header.</summary>
    [HttpGet("supplier/{id:guid}")]
    public async Task<IActionResult> Supplier(Guid id)
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);
        var supplier = await db.Parties.AsNoTracking()
            .Where(p => p.Id == id && p.Type != PartyType.Customer)
            .Select(p => new { p.Id, p.Code, p.Name, p.CreditPeriodDays })
            .FirstOrDefaultAsync();
        return supplier is null ? NotFound() : Ok(supplier);
    }

    /// <summary>Everything a barcode scan / code lookup needs in one round trip.
    /// Resolves item codes, item barcodes and batch lot barcodes; when the scanned
    /// barcode belongs to a packing, its pack quantity comes back as perPack, alongside
    /// each candidate's costs + MRP/MOP/MDP/MSP.</summary>
    [HttpGet("scan")]
    public async Task<IActionResult> Scan([FromQuery] string code)
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);
        code = (code ?? "").Trim();
        if (code.Length == 0)
            return BadRequest(new { error = "Enter an item code or barcode." });

        // Item code first, then an item barcode.
        decimal perPack = 1m;
        Guid? lotBatch = null;
        var items = await db.Items.AsNoTracking().Where(i => i.Code == code && i.IsActive).ToListAsync();
        if (items.Count == 0)
        {
            var bcs = await db.ItemBarcodes.AsNoTracking().Where(b => b.Barcode == code).ToListAsync();
            if (bcs.Count > 0)
            {
                perPack = bcs[0].PackQty <= 0 ? 1m : bcs[0].PackQty;
                var ids = bcs.Select(b => b.ItemId).ToList();
                items = await db.Items.AsNoTracking().Where(i => ids.Contains(i.Id) && i.IsActive).ToListAsync();
            }
        }

        // Then a batch LOT barcode.
        if (items.Count == 0)
        {
            var batch = await db.Batches.AsNoTracking().FirstOrDefaultAsync(x => x.LotBarcode == code);
            if (batch is not null)
            {
                lotBatch = batch.Id;
                items = await db.Items.AsNoTracking().Where(i => i.Id == batch.ItemId).ToListAsync();
            }
        }

        return Ok(new { code, perPack, candidates = await Candidates(items, lotBatch) });
    }

    /// <summary>Open one item directly (Browse-Items pick) with each candidate packing's cost
    /// + MRP/MOP/MDP/MSP — same shape as a scan result, with a pack quantity of one.</summary>
    [HttpGet("item/{id:guid}")]
    public async Task<IActionResult> Item(Guid id)
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);
        var items = await db.Items.AsNoTracking().Where(i => i.Id == id).ToListAsync();
        return Ok(new { code = items.FirstOrDefault()?.Code, perPack = 1m,
            candidates = await Candidates(items, null) });
    }

    /// <summary>Builds the <c>candidates</c> list the entry form's candidate-cost feature
    /// reads (each packing's cost + MRP/MOP/MDP/MSP) from a resolved item list. When scanning
    /// a batch's LOT barcode, <paramref name="onlyBatch"/> narrows each item's history to just
    /// that batch's own purchases.</summary>
    private async Task<List<object>> Candidates(List<Item> items, Guid? onlyBatch)
    {
        var candidates = new List<object>();
        foreach (var it in items)
        {
            // Newest purchase history per packing (packQty) for this item, ordered by the
            // document's posting timestamp (CreatedAt), newest first. Newest post wins per packing.
            // idx assigns the candidate-row key the frontend joins on: -2 = 0.5×, -1 = the
            // item's packing, 0 = history, k = extra packing k-1.
            int idx(decimal pq)
            {
                if (pq == 0.5m) return -2;
                if (pq == it.Packing) return -1;
                var j = it.ExtraPackings.Select(e => e.PackQty).ToList().IndexOf(pq);
                return j >= 0 ? j + 1 : 0;
            }
            var histQ = db.PurchaseDocuments.AsNoTracking()
                .Where(x => x.Status == DocumentStatus.Posted && !x.BlockedBack && !x.BlockedForPrice
                    && x.BranchId == Branch && x.Kind == PurchaseKind.Bill)
                .SelectMany(x => x.Lines.Where(l => l.ItemId == it.Id && l.Semi == null)
                    .Select(l => new { At = x.CreatedAt, l.Id, BatchId = l.BatchId, Qty = l.ReceivedCases,
                        PackQty = l.PackingRequired,
                        l.Cost, l.Mrp, l.Mop, l.Mdp, l.Msp, l.CurrencyMinor, l.RateToBase,
                        Pool = (Guid?)x.SourceLocationId }));
            // Locked candidates: never draw from these costs.
            var drawnFrom = await EntryMath.DrawnLockedLinesAsync(db, Company, Branch, it.Id);
            var drawnSemi = await EntryMath.DrawnFlagsAsync(db, Company, Branch, it.Id);
            if (onlyBatch is { } wantedBatch) histQ = histQ.Where(h => h.BatchId == wantedBatch);
            var hist = await histQ.ToListAsync();
            var byPack = hist.Where(h => !drawnFrom.Contains(h.Id)
                    && !(drawnSemi.TryGetValue(h.Id, out var dr) && dr && h.Pool != null))
                .GroupBy(h => h.PackQty)
                .Select(g => new { PackQty = g.Key, Row = g.OrderByDescending(h => h.At).First() })
                .ToDictionary(g => g.PackQty, g => g.Row);

            // Batch-linked history is a per-batch fact: no pack filter. Superseded cost facts
            // are dropped. onlyBatch = lot scan: the rows are that batch's own purchases.
            IQueryable<PurchaseLine> batchQ = db.PurchaseLines.AsNoTracking()
                .Where(l => l.BatchId != null && !l.CostSuperseded
                    && l.Document.Status == DocumentStatus.Posted && !l.Document.BlockedBack && !l.Document.BlockedForPrice
                    && l.Document.BranchId == Branch
                    && l.Document.Kind == PurchaseKind.Bill && l.ItemId == it.Id && l.Semi == null);
            if (onlyBatch is { } wb) batchQ = batchQ.Where(l => l.BatchId == wb);
            var fromBatch = (await batchQ
                .Select(l => new { At = l.Document.CreatedAt, BatchId = l.BatchId!.Value, Row = l.Id,
                    Qty = l.ReceivedCases, l.Cost,
                    l.Mrp, l.Mop, l.Mdp, l.Msp, l.CurrencyMinor, l.RateToBase })
                .ToListAsync())
                .GroupBy(h => h.BatchId)
                .Select(g => new { BatchId = g.Key, Row = g.OrderByDescending(h => h.At).First() })
                .ToDictionary(g => g.BatchId, g => g.Row);

            candidates.Add(new
            {
                itemId = it.Id, itemCode = it.Code, itemName = it.Name,
                itemLevelBatches = it.BatchLevel != BatchLevel.BatchWise,
                sellable = it.ItemType != ItemType.Service,
                pieceUnit = it.PieceUnit,
                // Carton leftover of tangible items — advisory note for the operator.
                leftover = it.ItemType == ItemType.Tangible ? ItemMapper.CartonLeftover(it) : (decimal?)null,
                // Always include the item's own packing, even when never received.
                // fromHistory flags the numbers as taken from a posted row.
                historyAll = byPack.Keys.Append(it.Packing).Distinct().OrderBy(pq => pq)
                    .Select(pq => byPack.TryGetValue(pq, out var v)
                        ? (object)new { cases = v.Qty, cost = v.Cost,
                            mrp = v.Mrp, mop = v.Mop, mdp = v.Mdp, msp = v.Msp,
                            packQty = pq, fromHistory = true, idx = idx(pq), lineId = (Guid?)v.Id, pool = v.Pool }
                        : new { cases = 0m, cost = 0m, mrp = 0m, mop = 0m, mdp = 0m, msp = 0m,
                            packQty = pq, fromHistory = false, idx = idx(pq), lineId = (Guid?)null, pool = (Guid?)null })
                    .ToList(),
                batches = onlyBatch is null
                    ? it.Batches.OrderBy(b => b.Number).Select(b => (object)new
                {
                    batchId = b.Id, batchNumber = b.Number,
                    // Advisory only: a Master-saved batch has no InitialStockLine row, so
                    // qty/expiry come back null.
                    quantity = b.InitialStockLine?.Quantity,
                    expiryDate = b.InitialStockLine?.ExpiryDate,
                    lastQty = fromBatch.TryGetValue(b.Id, out var e) ? e.Qty : (decimal?)null,
                    cost = fromBatch.TryGetValue(b.Id, out var e2) ? e2.Cost : (decimal?)null,
                    mrp = fromBatch.TryGetValue(b.Id, out var e3) ? e3.Mrp : (decimal?)null,
                    mop = fromBatch.TryGetValue(b.Id, out var e4) ? e4.Mop : (decimal?)null,
                    mdp = fromBatch.TryGetValue(b.Id, out var e5) ? e5.Mdp : (decimal?)null,
                    msp = fromBatch.TryGetValue(b.Id, out var e6) ? e6.Msp : (decimal?)null,
                    row = fromBatch.TryGetValue(b.Id, out var e7) ? e7.Row : (Guid?)null,
                    barcode = b.LotBarcode,
                }).ToList()
                // Scoped batches (one lot barcode scanned) serve here only for the
                // candidate-cost lookup.
                : new List<object>()
            });
        }
        return candidates;
    }

    /// <summary>An item's purchase history across batch-level (batch_id) and item-level
    /// rows, plus its stock per location — for the "Item History" view.</summary>
    [HttpGet("item/{id:guid}/history")]
    public async Task<IActionResult> History(Guid id)
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);
        var item = await db.Items.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (item is null) return NotFound();

        // Batch-linked purchase rows, newest posting first.
        var batchRows = (await db.PurchaseLines.AsNoTracking()
            .Where(l => l.ItemId == id && l.BatchId != null
                     && l.Document.Status == DocumentStatus.Posted && !l.Document.BlockedForPrice
                     && l.Document.BranchId == Branch
                     && l.Document.Kind == PurchaseKind.Bill)
            .Select(l => new { l.Document.Number, l.Document.Date, l.BatchId,
                Supplier = l.Document.Supplier.Name,
                Invoice = l.Document.SupplierInvoiceNumber,
                Qty = l.ReceivedCases, Cost = l.Cost,
                Mrp = l.Mrp, Mop = l.Mop, Mdp = l.Mdp, Msp = l.Msp,
                l.RateToBase, Pool = (Guid?)l.Document.SourceLocationId,
                l.CostSuperseded, l.BlockedBack,
                CountLabel = l.ReceivedCaseCount,
                l.PackingRequired, l.SkidPacksPerRack, l.Document.CreatedAt,
                l.Document.CurrencyMinor })
            .ToListAsync())
            .OrderByDescending(l => l.CreatedAt).ToList();

        // Item-level rows: corrections (BlockedBack) and superseded cost facts are excluded.
        var itemRows = (await db.PurchaseLines.AsNoTracking()
            .Where(l => l.ItemId == id && l.BatchId == null && l.Semi == null
                     && l.Document.Status == DocumentStatus.Posted && !l.Document.BlockedForPrice
                     && l.Document.BranchId == Branch
                     && l.Document.Kind == PurchaseKind.Bill && !l.CostSuperseded && !l.BlockedBack)
            .Select(l => new { l.Document.Number, l.Document.Date,
                Supplier = l.Document.Supplier.Name,
                Invoice = l.Document.SupplierInvoiceNumber,
                Qty = l.ReceivedCases, l.Cost,
                l.Mrp, l.Mop, l.Mdp, l.Msp,
                l.PackingRequired, l.SkidPacksPerRack, l.Document.CreatedAt,
                l.Document.CurrencyMinor,
                l.RateToBase, Pool = (Guid?)l.Document.SourceLocationId,
                CountLabel = l.ReceivedCaseCount })
            .ToListAsync())
            .OrderByDescending(l => l.CreatedAt).ToList();

        var batches = (await db.Batches.AsNoTracking()
            .Where(b => b.ItemId == id).OrderBy(b => b.Number).ToListAsync())
            .Select(b => new
            {
                id = b.Id,
                number = b.Number, lotBarcode = b.LotBarcode,
                openedOn = b.OpenedOn, reopenedOn = b.ReopenedOn,
                supplierPartyId = b.SupplierPartyId, noStock = b.NoStock, weight = b.Weight,
            }).ToList();
        return Ok(new
        {
            rows = batchRows.Select(l => (object)new
            {
                document = l.Number, date = l.Date, batch = batches.FirstOrDefault(b => b.id == l.BatchId)?.number,
                qty = l.Qty, supplier = l.Supplier, invoice = l.Invoice,
                cost = l.Cost,
                mrp = l.Mrp, mop = l.Mop, mdp = l.Mdp, msp = l.Msp,
                rate = PricingService.EffectiveRate(l.RateToBase, l.CurrencyMinor, l.Pool),
                packed = l.PackingRequired > 0 ? (decimal?)(l.Qty * l.PackingRequired) : null,
                skidPacked = l.SkidPacksPerRack > 0 ? (decimal?)(l.Qty * l.SkidPacksPerRack) : null,
                lineTotal = PricingService.LineAmountBase(l.Qty, l.Cost, l.RateToBase, l.CurrencyMinor, l.Pool),
                batched = true,
                count = l.CountLabel,
            }).Concat(itemRows.Select(l => (object)new
            {
                // Item-level rows display the item's own packing.
                document = l.Number, date = l.Date, batch = (string?)null,
                qty = l.Qty, supplier = l.Supplier, invoice = l.Invoice,
                cost = l.Cost,
                mrp = l.Mrp, mop = l.Mop, mdp = l.Mdp, msp = l.Msp,
                rate = PricingService.EffectiveRate(l.RateToBase, l.CurrencyMinor, l.Pool),
                packed = item.Packing > 0 ? (decimal?)(l.Qty * item.Packing) : null,
                skidPacked = l.SkidPacksPerRack > 0 ? (decimal?)(l.Qty * l.SkidPacksPerRack) : null,
                lineTotal = PricingService.LineAmountBase(l.Qty, l.Cost, l.RateToBase, l.CurrencyMinor, l.Pool),
                batched = false,
                count = l.CountLabel,
            })),
            locationStockAll = await stock.ItemStockAllLocations(Company, Branch, id, null),
            locationStock = await stock.ItemStockByLocation(Company, Branch, id, null),
        });
    }

    /// <summary>
    /// The documents register: the filtered page plus headline totals over the whole
    /// filtered set, in one round trip. <paramref name="search"/> (bound from the q param)
    /// matches document number, supplier name and supplier invoice as a substring.
    /// </summary>
    [HttpGet("documents")]
    public async Task<IActionResult> List([FromQuery] PurchaseKind kind,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] Guid? supplierId, [FromQuery] bool includeCancelled = true,
        [FromQuery] bool? taxInvoice = null,
        [FromQuery] int? page = null, [FromQuery] int? size = null,
        [FromQuery] string? sort = null, [FromQuery] bool desc = false,
        [FromQuery(Name = "q")] string? search = null)
    {
        if (!await Can(RegisterScreen(kind), PermissionAction.View))
            return Denied(RegisterScreen(kind), PermissionAction.View);
        var mine = ctx.UserId!.Value;
        var scope = await RecordVisibility.ScopeAsync(
            HttpContext.RequestServices, Company, Branch, mine, RegisterScreen(kind));

        IQueryable<PurchaseDocument> filtered(bool withCancelled)
        {
            var q = db.PurchaseDocuments.AsNoTracking()
                .Where(x => x.BranchId == Branch && x.Kind == kind);

            q = q.Where(x => (x.Status == DocumentStatus.Posted && !x.BlockedBack && !x.BlockedForPrice) || x.CreatedBy == mine);

            if (from is null && to is null) q = q.Where(x => x.Date == DateOnly.FromDateTime(DateTime.Today));
            else
            {
                if (from is { } f) q = q.Where(x => x.Date >= f);
                if (to is { } t) q = q.Where(x => x.Date <= t);
            }
            if (supplierId is { } s) q = q.Where(x => x.SupplierId == s);
            if (withCancelled) q = q.Where(x => x.Status == DocumentStatus.Posted || x.CreatedBy == mine);
            else q = q.Where(x => x.Status == DocumentStatus.Posted);
            // IN INVOICE = any line's item has the purchase in-invoice flag (display filter
            // only — no stock/cost/totals effect).
            if (taxInvoice is { } ti)
                q = q.Where(x => x.Lines.Any(l => l.Item != null && l.Item.PurchaseInInvoice == ti));
            // The caller's row scope as a filter; it applies to the totals as well.
            q = RecordVisibility.Apply(q, x => x.UserId, scope, Company, Branch, mine);

            var term = (search ?? "").Trim();
            if (term.Length > 0)
            {
                q = q.Where(x => x.Number.Contains(term) || x.Supplier.Name.Contains(term)
                              || (x.SupplierInvoiceNumber != null
                                  && x.SupplierInvoiceNumber.Contains(term)));
            }
            return q;
        }

        var totals = await PurchasePostingService.TotalsAsync(
            db, filtered(includeCancelled), includeCancelled);

        var q2 = sort switch
        {
            "number" => desc ? filtered(includeCancelled).OrderByDescending(x => x.Number)
                             : filtered(includeCancelled).OrderBy(x => x.Number),
            "supplier" => desc ? filtered(includeCancelled).OrderByDescending(x => x.Supplier.Name)
                               : filtered(includeCancelled).OrderBy(x => x.Supplier.Name),
            "amount" => desc ? filtered(includeCancelled).OrderByDescending(x => x.NetAmount)
                             : filtered(includeCancelled).OrderBy(x => x.NetAmount),
            _ => filtered(includeCancelled).OrderByDescending(x => x.Date).ThenByDescending(x => x.Number),
        };
        var p = Math.Max(page ?? 1, 1);
        var s = Math.Max(size ?? 10, 1);
        var docs = await q2
            .Skip((p - 1) * s).Take(s)
            .Select(x => new
            {
                id = x.Id,
                number = x.Number,
                date = x.Date,
                invoiceNumber = x.SupplierInvoiceNumber,
                supplierName = x.Supplier.Name,
                lines = x.Lines.Count,
                totalCost = x.TotalCost,
                totalSellAmount = x.TotalSellAmount,
                netAmount = x.NetAmount,
                status = x.Status.ToString(),
                // Back is display-only: the invoice was returned to the supplier.
                statusLabel = x.Status != DocumentStatus.Posted ? x.Status.ToString()
                    : (x.BlockedForPrice ? "Block for price"
                    : (x.BlockedBack ? "Back"
                    : (x.RemainingAmount <= 0 ? "Paid"
                    : (x.Allocations.Any() ? "Partial" : "Unpaid")))),
            })
            .ToListAsync();

        return Ok(new { page = docs, totalCount = totals.count, totals = totals.lines });
    }

    [HttpGet("documents/{id:guid}")]
    public async Task<IActionResult> Get(Guid id)
    {
        var d = await posting.LoadAsync(id);
        if (d is null || d.BranchId != Branch) return NotFound();
        if (!await Can(EntryScreen(d.Kind), PermissionAction.View))
            return Denied(EntryScreen(d.Kind), PermissionAction.View);
        return Ok(d);
    }

    /// <summary>Eligible lines of a selected return-against purchase, with the qty already
    /// returned against them so the form can cap each line by what's left.</summary>
    [HttpGet("documents/{id:guid}/returnable")]
    public async Task<IActionResult> Returnable(Guid id)
    {
        var isReturn = await db.PurchaseDocuments.AsNoTracking()
            .AnyAsync(x => x.Id == id && x.Kind == PurchaseKind.Return);
        if (!await Can(isReturn ? "purchase.return" : "purchase.entry", PermissionAction.Create))
            return Denied(isReturn ? "purchase.return" : "purchase.entry", PermissionAction.Create);
        return Ok(await posting.ReturnableAsync(id));
    }

    [HttpPost("documents")]
    public async Task<IActionResult> Post(PurchaseRequest req)
    {
        if (!await Can(EntryScreen(req.Kind), PermissionAction.Create))
            return Denied(EntryScreen(req.Kind), PermissionAction.Create);
        try
        {
            var d = await posting.PostAsync(Company, Branch, ctx.UserId!.Value, req);
            return Ok(new { d.Id, d.Number, d.NetAmount });
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    [HttpPut("documents/{id:guid}")]
    public async Task<IActionResult> Edit(Guid id, PurchaseRequest req)
    {
        if (!await Can(EntryScreen(req.Kind), PermissionAction.Edit))
            return Denied(EntryScreen(req.Kind), PermissionAction.Edit);
        try
        {
            var d = await posting.ReplaceAsync(Company, Branch, ctx.UserId!.Value, id, req);
            return Ok(new { d.Id, d.Number, d.NetAmount });
        }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    [HttpPost("documents/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancelDto dto)
    {
        var doc = await db.PurchaseDocuments.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id && x.BranchId == Branch);
        if (doc is null) return NotFound();
        if (!await CanAny(PermissionAction.Delete, RegisterScreen(doc.Kind), EntryScreen(doc.Kind)))
            return Denied(RegisterScreen(doc.Kind), PermissionAction.Delete);
        try { await posting.CancelAsync(Branch, ctx.UserId!.Value, id, dto.Reason); return NoContent(); }
        catch (PostingException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    /// <summary>
    /// Purchase lines that still owe barcode labels — one row per (purchase line, packing),
    /// remaining = received boxes less labels already printed. documentId scopes to one
    /// purchase (the entry form hands off with it); otherwise the date range applies. Each
    /// row carries the purchase's remark and the batch's own description as
    /// <c>batchRemark</c>.
    /// </summary>
    [HttpGet("label-lines")]
    public async Task<IActionResult> LabelLines([FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] Guid? documentId, [FromQuery] Guid? supplierId)
    {
        if (!await Can("purchase.barcode-print", PermissionAction.View))
            return Denied("purchase.barcode-print", PermissionAction.View);
        // The whole candidate set, with each line's packing sizes, is loaded in one query.
        var q = db.PurchaseLines.AsNoTracking()
            .Where(l => l.Document.Status != DocumentStatus.Cancelled
                        && l.Document.Kind == PurchaseKind.Bill);
        if (documentId is { } docId) q = q.Where(l => l.DocumentId == docId);
        else
        {
            if (from is { } f) q = q.Where(l => l.Document.Date >= f);
            if (to is { } t) q = q.Where(l => l.Document.Date <= t);
        }
        if (supplierId is { } s) q = q.Where(l => l.Document.SupplierId == s);
        var lines = await q
            .Select(l => new
            {
                lineId = l.Id, date = l.Document.Date, document = l.Document.Number,
                expiryDate = l.ExpiryDate,
                lotBarcode = l.Batch != null ? l.Batch.LotBarcode : null,
                quantity = l.ReceivedCases,
                topUp = l.BatchId != null,
                item = l.Item.Name, itemCode = l.Item.Code,
                remark = l.Document.Remark, level = l.Item.BatchLevel,
                packs = l.Batch != null ? l.Batch.PackingSizes : null,
                itemPacking = l.Item.Packing,
                itemExtras = l.Item.ExtraPackings.Select(e => e.PackQty).ToList(),
                batchRemark = l.Batch != null ? l.Batch.Description : null,
                batchId = l.BatchId,
                printed = l.LabelsPrinted,
                cost = l.Cost, rateToBase = l.RateToBase,
                itemId = l.ItemId,
                // Label facts: supplier + PO code on every label row; the three
                // header remarks print once per invoice.
                supplier = l.Document.Supplier.Name,
                poCode = l.Document.Order != null ? l.Document.Order.Number : null,
                invoiceRemark = l.Document.InvoiceRemarks,
                rateRemark = l.Document.RateRemarks,
                printRemark = l.Document.PrintRemark,
                mrp = l.Mrp, mop = l.Mop, mdp = l.Mdp,
            })
            .ToListAsync();

        var rows = new List<object>();
        foreach (var pq in lines.GroupBy(l => l.date))
          foreach (var it in pq.GroupBy(i => i.itemId))
          {
            // At most one row per (line, packing). The packing set is the item's packing
            // plus its extras, and for batch-wise items the batch's own packing sizes.
            var sizes = it.Select(l => l.itemPacking).Concat(it.SelectMany(l => l.itemExtras))
                    .Where(v => v > 0).ToHashSet();
            foreach (var l in it.Where(x => x.level == BatchLevel.BatchWise)) sizes.UnionWith(
                (l.packs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => decimal.TryParse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m)
                    .Where(v => v > 0));
            foreach (var l in it)
            {
                var received = l.quantity;
                if (received <= 0) continue;
                foreach (var packQty in sizes)
                {
                    var remaining = received - l.printed;
                    if (remaining <= 0) continue;
                    rows.Add(new
                    {
                        lineId = l.lineId, packQty,
                        batchId = l.batchId, lotBarcode = l.lotBarcode,
                        itemCode = l.itemCode, item = l.item,
                        expiryDate = l.expiryDate,
                        // Top-up lines carry their added quantity.
                        qtyLabel = l.topUp ? "Add Qty: " + l.quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                        remark = l.remark, date = l.date, document = l.document,
                        unitCost = EntryMath.PerBase(l.cost, packQty, l.rateToBase),
                        mrp = l.mrp, mop = l.mop, mdp = l.mdp,
                        // Received quantity (pieces) + full prices — label PDF columns.
                        receivedQty = received * packQty,

                        remaining,
                        // Label facts.
                        supplier = l.supplier,
                        poCode = l.poCode,
                        invoiceRemark = l.invoiceRemark,
                        rateRemark = l.rateRemark,
                        printRemark = l.printRemark,
                        batchRemark = l.batchRemark,
                    });
                }
            }
          }
        return Ok(rows);
    }

    /// <summary>
    /// Increment barcode-print progress by the given qty per line, on the line and on its
    /// batch. Gated on view rights of the barcode-print screen.
    /// </summary>
    [HttpPost("label-lines/printed")]
    public async Task<IActionResult> Printed(PrintedDto dto)
    {
        if (!await Can("purchase.barcode-print", PermissionAction.View))
            return Denied("purchase.barcode-print", PermissionAction.View);
        // One batched load of the printed lines.
        var ids = dto.Lines.Select(l => l.LineId).ToList();
        var lines = await db.PurchaseLines.Where(l => ids.Contains(l.Id)).ToListAsync();
        // Document ownership, batched: only lines of this branch's documents advance.
        var docIds = lines.Select(l => l.DocumentId).Distinct().ToList();
        var ownDocs = await db.PurchaseDocuments
            .Where(d => docIds.Contains(d.Id) && d.BranchId == Branch).Select(d => d.Id).ToListAsync();
        // Batched batch load instead of a FindAsync per printed line.
        var batchIds = lines.Where(l => l.BatchId != null).Select(l => l.BatchId!.Value).ToList();
        var batches = await db.Batches.Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id);
        foreach (var p in dto.Lines.Where(p => p.Count > 0))
        {
            var l = lines.FirstOrDefault(x => x.Id == p.LineId);
            if (l is null || !ownDocs.Contains(l.DocumentId)) continue; // not this branch's line
            l.LabelsPrinted += p.Count;
            if (l.BatchId != null && batches.TryGetValue(l.BatchId.Value, out var batch)) batch.LabelsPrinted += p.Count;
        }
        await db.SaveChangesAsync();
        return NoContent();
    }
}
