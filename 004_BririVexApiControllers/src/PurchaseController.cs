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

    /// <summary>Supplier basics for the entry form's header.</summary>
    [HttpGet("supplier/{id:guid}")]
    public async Task<IActionResult> Supplier(Guid id)
    {
        if (!await CanAny(PermissionAction.View, "purchase.entry", "purchase.return", "purchase.order"))
            return Denied("purchase.entry", PermissionAction.View);
        var supplier = await db.Parties.AsNoTracking()
            .Where(p => p.Id == id && p.Type != PartyType.Customer)
            .Select(p => new { p.Id, p.Code, p.Name, p.CreditDays })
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
            // document's posting timestamp (CreatedAtUtc), newest first. Newest post wins per packing.
            // idx assigns the candidate-row key the frontend joins on: -2 = 0.5×, -1 = the
            // item's own unit, 0 = history, k = extra packing (pack barcode) k-1.
            var extraPackings = await db.ItemBarcodes.AsNoTracking().Where(b => b.ItemId == it.Id).ToListAsync();
            var itemBatches = await db.Batches.AsNoTracking().Where(b => b.ItemId == it.Id).ToListAsync();
            int idx(decimal pq)
            {
                if (pq == 0.5m) return -2;
                if (pq == 1m) return -1;
                var j = extraPackings.Select(e => e.PackQty).ToList().IndexOf(pq);
                return j >= 0 ? j + 1 : 0;
            }
            var histQ = db.PurchaseDocuments.AsNoTracking()
                .Where(x => x.Status == DocumentStatus.Posted
                    && x.BranchId == Branch && x.Kind == PurchaseKind.Bill)
                .SelectMany(x => x.Lines.Where(l => l.ItemId == it.Id),
                    (x, l) => new { At = x.CreatedAtUtc, l.Id, BatchId = l.BatchId, Qty = l.Packs,
                        PackQty = l.PerPack,
                        Cost = l.PackRate, l.Mrp, Mop = l.SalePrice, Mdp = l.WholesalePrice });
            if (onlyBatch is { } wantedBatch) histQ = histQ.Where(h => h.BatchId == wantedBatch);
            var hist = await histQ.ToListAsync();
            var byPack = hist
                .GroupBy(h => h.PackQty)
                .Select(g => new { PackQty = g.Key, Row = g.OrderByDescending(h => h.At).First() })
                .ToDictionary(g => g.PackQty, g => g.Row);

            // Batch-linked history is a per-batch fact: no pack filter.
            // onlyBatch = lot scan: the rows are that batch's own purchases.
            var batchQ = db.PurchaseDocuments.AsNoTracking()
                .Where(x => x.Status == DocumentStatus.Posted
                    && x.BranchId == Branch && x.Kind == PurchaseKind.Bill)
                .SelectMany(x => x.Lines.Where(l => l.BatchId != null && l.ItemId == it.Id),
                    (x, l) => new { At = x.CreatedAtUtc, BatchId = l.BatchId!.Value, Row = l.Id,
                    Qty = l.Packs, Cost = l.PackRate,
                    l.Mrp, Mop = l.SalePrice, Mdp = l.WholesalePrice });
            if (onlyBatch is { } wb) batchQ = batchQ.Where(l => l.BatchId == wb);
            var fromBatch = (await batchQ
                .ToListAsync())
                .GroupBy(h => h.BatchId)
                .Select(g => new { BatchId = g.Key, Row = g.OrderByDescending(h => h.At).First() })
                .ToDictionary(g => g.BatchId, g => g.Row);

            candidates.Add(new
            {
                itemId = it.Id, itemCode = it.Code, itemName = it.Name,
                itemLevelBatches = !it.TrackBatches,
                // Always include the item's own unit, even when never received.
                // fromHistory flags the numbers as taken from a posted row.
                historyAll = byPack.Keys.Append(1m).Distinct().OrderBy(pq => pq)
                    .Select(pq => byPack.TryGetValue(pq, out var v)
                        ? (object)new { cases = v.Qty, cost = v.Cost,
                            mrp = v.Mrp, mop = v.Mop, mdp = v.Mdp,
                            packQty = pq, fromHistory = true, idx = idx(pq), lineId = (Guid?)v.Id }
                        : new { cases = 0m, cost = 0m, mrp = 0m, mop = 0m, mdp = 0m,
                            packQty = pq, fromHistory = false, idx = idx(pq), lineId = (Guid?)null })
                    .ToList(),
                batches = onlyBatch is null
                    ? itemBatches.OrderBy(b => b.BatchNo).Select(b => (object)new
                {
                    batchId = b.Id, batchNumber = b.BatchNo,
                    expiryDate = b.ExpiryDate,
                    lastQty = fromBatch.TryGetValue(b.Id, out var e) ? e.Qty : (decimal?)null,
                    cost = fromBatch.TryGetValue(b.Id, out var e2) ? e2.Cost : (decimal?)null,
                    mrp = fromBatch.TryGetValue(b.Id, out var e3) ? e3.Mrp : (decimal?)null,
                    mop = fromBatch.TryGetValue(b.Id, out var e4) ? e4.Mop : (decimal?)null,
                    mdp = fromBatch.TryGetValue(b.Id, out var e5) ? e5.Mdp : (decimal?)null,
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
        var batchRows = (await db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted
                     && x.BranchId == Branch
                     && x.Kind == PurchaseKind.Bill)
            .SelectMany(x => x.Lines.Where(l => l.ItemId == id && l.BatchId != null),
                (x, l) => new { x.Number, x.Date, l.BatchId,
                Supplier = x.SupplierName,
                Invoice = x.SupplierInvoiceNo,
                Qty = l.Packs, Cost = l.PackRate,
                Mrp = l.Mrp, Mop = l.SalePrice, Mdp = l.WholesalePrice,
                l.Rate, l.NetAmount,
                l.PerPack, CreatedAt = x.CreatedAtUtc })
            .ToListAsync())
            .OrderByDescending(l => l.CreatedAt).ToList();

        // Item-level rows.
        var itemRows = (await db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.Status == DocumentStatus.Posted
                     && x.BranchId == Branch
                     && x.Kind == PurchaseKind.Bill)
            .SelectMany(x => x.Lines.Where(l => l.ItemId == id && l.BatchId == null),
                (x, l) => new { x.Number, x.Date,
                Supplier = x.SupplierName,
                Invoice = x.SupplierInvoiceNo,
                Qty = l.Packs, Cost = l.PackRate,
                Mrp = l.Mrp, Mop = l.SalePrice, Mdp = l.WholesalePrice,
                l.PerPack, CreatedAt = x.CreatedAtUtc,
                l.Rate, l.NetAmount })
            .ToListAsync())
            .OrderByDescending(l => l.CreatedAt).ToList();

        var batches = (await db.Batches.AsNoTracking()
            .Where(b => b.ItemId == id).OrderBy(b => b.BatchNo).ToListAsync())
            .Select(b => new
            {
                id = b.Id,
                number = b.BatchNo, lotBarcode = b.LotBarcode,
                expiryDate = b.ExpiryDate, supplierPartyId = b.SupplierId,
            }).ToList();
        return Ok(new
        {
            rows = batchRows.Select(l => (object)new
            {
                document = l.Number, date = l.Date, batch = batches.FirstOrDefault(b => b.id == l.BatchId)?.number,
                qty = l.Qty, supplier = l.Supplier, invoice = l.Invoice,
                cost = l.Cost,
                mrp = l.Mrp, mop = l.Mop, mdp = l.Mdp,
                rate = l.Rate,
                packed = l.PerPack > 0 ? (decimal?)(l.Qty * l.PerPack) : null,
                lineTotal = l.NetAmount,
                batched = true,
            }).Concat(itemRows.Select(l => (object)new
            {
                document = l.Number, date = l.Date, batch = (string?)null,
                qty = l.Qty, supplier = l.Supplier, invoice = l.Invoice,
                cost = l.Cost,
                mrp = l.Mrp, mop = l.Mop, mdp = l.Mdp,
                rate = l.Rate,
                packed = l.PerPack > 0 ? (decimal?)(l.Qty * l.PerPack) : null,
                lineTotal = l.NetAmount,
                batched = false,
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

        IQueryable<PurchaseDocument> filtered(bool withCancelled)
        {
            var q = db.PurchaseDocuments.AsNoTracking()
                .Where(x => x.BranchId == Branch && x.Kind == kind);

            q = q.Where(x => x.Status == DocumentStatus.Posted || x.CreatedBy == mine);

            if (from is null && to is null) q = q.Where(x => x.Date == DateOnly.FromDateTime(DateTime.Today));
            else
            {
                if (from is { } f) q = q.Where(x => x.Date >= f);
                if (to is { } t) q = q.Where(x => x.Date <= t);
            }
            if (supplierId is { } s) q = q.Where(x => x.SupplierId == s);
            if (withCancelled) q = q.Where(x => x.Status == DocumentStatus.Posted || x.CreatedBy == mine);
            else q = q.Where(x => x.Status == DocumentStatus.Posted);
            // IN INVOICE = the bill is a tax invoice (display filter only — no stock/cost/totals
            // effect).
            if (taxInvoice is { } ti)
                q = q.Where(x => x.IsTaxInvoice == ti);

            var term = (search ?? "").Trim();
            if (term.Length > 0)
            {
                q = q.Where(x => x.Number.Contains(term) || x.SupplierName.Contains(term)
                              || (x.SupplierInvoiceNo != null
                                  && x.SupplierInvoiceNo.Contains(term)));
            }
            return q;
        }

        var totals = await PurchasePostingService.TotalsAsync(
            db, filtered(includeCancelled), includeCancelled);

        var q2 = sort switch
        {
            "number" => desc ? filtered(includeCancelled).OrderByDescending(x => x.Number)
                             : filtered(includeCancelled).OrderBy(x => x.Number),
            "supplier" => desc ? filtered(includeCancelled).OrderByDescending(x => x.SupplierName)
                               : filtered(includeCancelled).OrderBy(x => x.SupplierName),
            "amount" => desc ? filtered(includeCancelled).OrderByDescending(x => x.NetAmount)
                             : filtered(includeCancelled).OrderBy(x => x.NetAmount),
            _ => filtered(includeCancelled).OrderByDescending(x => x.Date).ThenByDescending(x => x.Number),
        };
        var p = Math.Max(page ?? 1, 1);
        var s = Math.Max(size ?? 10, 1);
        var docs = (await q2
            .Skip((p - 1) * s).Take(s)
            .Select(x => new
            {
                x.Id, x.Number, x.Date, x.SupplierInvoiceNo, x.SupplierName,
                Lines = x.Lines.Count, x.TaxableAmount, x.NetAmount, x.PaidAmount, x.Status,
                // The document's open bills: what is still owed on it and what was settled.
                Bills = db.OpenBills.Where(b => b.DocumentId == x.Id).Select(b => new { b.Amount, b.Settled }).ToList(),
            })
            .ToListAsync())
            .Select(x => new
            {
                id = x.Id,
                number = x.Number,
                date = x.Date,
                invoiceNumber = x.SupplierInvoiceNo,
                supplierName = x.SupplierName,
                lines = x.Lines,
                totalCost = x.TaxableAmount,
                netAmount = x.NetAmount,
                status = x.Status.ToString(),
                statusLabel = x.Status != DocumentStatus.Posted ? x.Status.ToString()
                    : (x.Bills.Sum(b => b.Amount - b.Settled) <= 0 ? "Paid"
                    : (x.PaidAmount > 0 || x.Bills.Any(b => b.Settled > 0) ? "Partial" : "Unpaid")),
            })
            .ToList();

        return Ok(new { page = docs, totalCount = totals.count, totals = totals.lines });
    }

    /// <summary>Eligible lines of a selected return-against purchase, with the qty already
    /// returned against them so the form can cap each line by what's left.</summary>
    [HttpGet("documents/{id:guid}/returnable")]
    public async Task<IActionResult> Returnable(Guid id)
    {
        // The id is the purchase returned against; the rights are those of the return being made.
        if (!await Can("purchase.return", PermissionAction.Create))
            return Denied("purchase.return", PermissionAction.Create);
        return await posting.ReturnableAsync(Branch, id) is { } r ? Ok(r) : NotFound();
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
    /// row carries the purchase's remark.
    /// </summary>
    [HttpGet("label-lines")]
    public async Task<IActionResult> LabelLines([FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] Guid? documentId, [FromQuery] Guid? supplierId)
    {
        if (!await Can("purchase.barcode-print", PermissionAction.View))
            return Denied("purchase.barcode-print", PermissionAction.View);
        // The whole candidate set, with each line's packing sizes, is loaded in one query.
        var q = db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.BranchId == Branch && x.Status != DocumentStatus.Cancelled
                        && x.Kind == PurchaseKind.Bill);
        if (documentId is { } docId) q = q.Where(x => x.Id == docId);
        else
        {
            if (from is { } f) q = q.Where(x => x.Date >= f);
            if (to is { } t) q = q.Where(x => x.Date <= t);
        }
        if (supplierId is { } s) q = q.Where(x => x.SupplierId == s);
        var lines = await q
            .SelectMany(x => x.Lines, (x, l) => new
            {
                lineId = l.Id, date = x.Date, document = x.Number,
                expiryDate = l.ExpiryDate,
                lotBarcode = l.LotBarcode,
                quantity = l.Packs,
                item = l.ItemName, itemCode = l.ItemCode,
                remark = x.Remarks,
                itemPacking = l.PerPack,
                itemExtras = db.ItemBarcodes.Where(b => b.ItemId == l.ItemId).Select(b => b.PackQty).ToList(),
                batchId = l.BatchId,
                printed = l.LabelsPrinted,
                cost = l.LandingCost,
                itemId = l.ItemId,
                // Label facts: supplier + PO code on every label row.
                supplier = x.SupplierName,
                poCode = db.PurchaseDocuments.Where(o => o.Id == x.ReferenceDocumentId).Select(o => o.Number).FirstOrDefault(),
                mrp = l.Mrp, mop = l.SalePrice, mdp = l.WholesalePrice,
            })
            .ToListAsync();

        var rows = new List<object>();
        foreach (var dayLines in lines.GroupBy(l => l.date))
          foreach (var itemLines in dayLines.GroupBy(i => (i.itemId, i.batchId)))
          {
            // At most one row per (line, packing). The packing set is the packing of the lines
            // of the same batch plus the item's pack barcodes.
            var sizes = itemLines.Select(l => l.itemPacking).Concat(itemLines.SelectMany(l => l.itemExtras))
                    .Where(v => v > 0).ToHashSet();
            foreach (var l in itemLines)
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
                        remark = l.remark, date = l.date, document = l.document,
                        unitCost = l.cost,
                        mrp = l.mrp, mop = l.mop, mdp = l.mdp,
                        // Received quantity (pieces) + full prices — label PDF columns.
                        receivedQty = received * packQty,

                        remaining,
                        // Label facts.
                        supplier = l.supplier,
                        poCode = l.poCode,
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
