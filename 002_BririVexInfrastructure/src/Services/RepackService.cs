/*
 * Repacks bulk stock into finished packs and cancels such repacks. PostAsync checks the request,
 * the bulk batch and the stock on hand. It then builds one posted RepackEntry, shares the bulk
 * value plus the packing cost across the pack lines, and updates each pack item's prices, landing
 * cost and margin. It can also create a lot batch with its own barcode from NextLotBarcodeAsync,
 * and it queues one OUT movement for the bulk and one IN movement per pack line through
 * AddMovement. Nothing is written until the single SaveChangesAsync at the end. CancelAsync never
 * deletes movements; it adds a mirror-image movement for each one.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Repacking — opening bulk stock and filling it into finished packs.
/// One transaction:
/// <list type="bullet">
///   <item><description>OUT the configured bulk item from a bulk batch</description></item>
///   <item><description>IN each pack item, optionally in a new lot</description></item>
/// </list>
/// The instant this is saved the pack stock exists and is sellable.
/// </summary>
public sealed class RepackService
{
    private readonly BririVexDbContext _db;
    private readonly DocumentNumberService _numbers;
    private readonly SettingsService _settings;
    private readonly StockService _stock;

    public RepackService(
        BririVexDbContext db,
        DocumentNumberService numbers,
        SettingsService settings,
        StockService stock)
    {
        _db = db;
        _numbers = numbers;
        _settings = settings;
        _stock = stock;
    }

    /// <summary>
    /// Rounding is always away from zero: R2 is used for money, R3 for quantities and R4 for unit
    /// costs.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static decimal R3(decimal v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);
    private static decimal R4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Blank or whitespace-only text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ----------------------------------------------------------- post --

    public async Task<RepackEntry> PostAsync(
        Guid companyId, Guid branchId, RepackRequest req, CancellationToken ct = default)
    {
        // Lines with no item, or with both quantity and pack size at zero, are treated as empty
        // rows and dropped before any check runs.
        var lines = req.Lines
            .Where(l => l.ItemId != Guid.Empty && (l.Qty != 0 || l.PackSize != 0))
            .ToList();

        if (lines.Count == 0)
            throw new PostingException("Add the pack items you made and how many packs.");
        if (lines.Any(l => l.PackSize <= 0))
            throw new PostingException("Enter the pack size of every pack item (bulk quantity in one pack).");
        if (lines.Any(l => l.Qty <= 0))
            throw new PostingException("Enter the number of packs for every pack item.");
        // Whole packs are required, so the int cast of TotalPacks further down loses nothing.
        if (lines.Any(l => l.Qty != Math.Floor(l.Qty)))
            throw new PostingException("Number of packs must be a whole number.");
        if (lines.Any(l => l.ItemId == req.BulkItemId))
            throw new PostingException("A pack item cannot be the bulk item itself.");
        if (lines.GroupBy(l => l.ItemId).Any(g => g.Count() > 1))
            throw new PostingException("Each pack item can appear only once.");
        // A null price matches neither pattern, so leaving MRP or sale price empty passes both
        // checks.
        if (lines.Any(l => l.Mrp is < 0 || l.SalePrice is < 0))
            throw new PostingException("Prices cannot be negative.");
        if (lines.Any(l => l.Mrp is > 0 && l.SalePrice > l.Mrp))
            throw new PostingException("Selling price cannot be more than MRP.");
        if (req.PackingCost < 0)
            throw new PostingException("Packing cost cannot be negative.");

        if (req.ExpiryDate is { } x && req.MfgDate is { } m && x < m)
            throw new PostingException("Expiry date is before the packed date.");

        // FirstAsync throws if the company row is missing.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // With no date given, the repack is posted on the local date of the server.
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);

        // The lock is inclusive, so a repack dated on the lock date itself is refused.
        if (company.BooksLockedUpTo is { } lockD && date <= lockD)
            throw new PostingException($"Books are locked up to {lockD:dd-MM-yyyy}.");

        // ---- Resolve items -----------------------------------------------
        var ids = lines.Select(l => l.ItemId).Append(req.BulkItemId).Distinct().ToList();
        var items = await _db.Items
            .Include(i => i.Barcodes)
            .Where(i => ids.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        if (!items.TryGetValue(req.BulkItemId, out var bulk))
            throw new PostingException("Choose the bulk item.");

        var unitIds = items.Values.Select(i => i.UnitId).Distinct().ToList();
        // This maps each unit Id to its code. A missing unit falls back to "NOS" on stored rows
        // and to an empty string in the error text.
        var units = await _db.Units.Where(u => unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Code, ct);

        // ---- The bulk batch ----------------------------------------------
        Batch? bulkBatch = null;
        if (req.BulkBatchId is { } bb)
        {
            bulkBatch = await _db.Batches.FirstOrDefaultAsync(b => b.Id == bb, ct);
            // The batch must exist and belong to the bulk item. With no batch chosen, stock is
            // taken and checked at item level.
            if (bulkBatch is null || bulkBatch.ItemId != bulk.Id)
                throw new PostingException($"{bulk.Name}: the batch does not belong to this item.");
        }

        // ---- Quantities ----------------------------------------------------
        var packedQty = R3(lines.Sum(l => l.PackSize * l.Qty));
        // The taken bulk quantity defaults to exactly what the packs use. For example, 3 packs of
        // 0.5 give packedQty 1.5; if BulkQty is 1.6, then 0.1 becomes wastage.
        var bulkQty = R3(req.BulkQty is > 0 ? req.BulkQty.Value : packedQty);

        // Both sides are already rounded to thousandths, so the half-thousandth tolerance never
        // lets packedQty exceed bulkQty, and WastageQty is never negative.
        if (packedQty > bulkQty + 0.0005m)
            throw new PostingException(
                $"The packs need {packedQty:0.###} {units.GetValueOrDefault(bulk.UnitId, "")} of " +
                $"{bulk.Name}, more than the {bulkQty:0.###} taken from the bulk stock.");

        var blockAll = await _settings.GetBoolAsync(
            companyId, "stock.blockNegative", branchId, null);

        // The on-hand check runs when the company-wide setting blocks negative stock or when the
        // bulk item itself forbids it. It checks the chosen batch, or the whole item if no batch
        // was chosen.
        if (blockAll || !bulk.AllowNegativeStock)
        {
            var have = await _stock.OnHandAsync(companyId, branchId, bulk.Id, bulkBatch?.Id, ct);
            if (have < bulkQty)
                throw new PostingException($"{bulk.Name}: only {have:0.###} in stock.");
        }

        // ---- Bulk value ----------------------------------------------------
        var bulkUnitCost = bulkBatch is { LandingCost: > 0 }
            ? bulkBatch.LandingCost
            : bulk.LandingCost > 0 ? bulk.LandingCost : bulk.PurchasePrice;

        // Cost fallback order: the batch landing cost if positive, otherwise the item landing cost
        // if positive, otherwise the purchase price.
        var doc = new RepackEntry
        {
            CompanyId = companyId,
            BranchId = branchId,
            Status = DocumentStatus.Posted,
            Date = date,
            Number = await _numbers.NextAsync(companyId, branchId,
                         DocumentType.Repack, date, company.FinancialYearStartMonth, ct),
            BulkItemId = bulk.Id,
            BulkBatchId = bulkBatch?.Id,
            BulkCode = bulk.Code,
            BulkName = bulk.Name,
            BulkUnitCode = units.GetValueOrDefault(bulk.UnitId, "NOS"),
            BulkQty = bulkQty,
            BulkUnitCost = R4(bulkUnitCost),
            BulkValue = R2(bulkQty * bulkUnitCost),
            PackedQty = packedQty,
            WastageQty = R3(bulkQty - packedQty),
            PackingCost = R2(req.PackingCost),
            MfgDate = req.MfgDate ?? date,
            ExpiryDate = req.ExpiryDate,
            Remarks = N(req.Remarks)
        };
        // TotalCost is the amount that the loop below shares across the pack lines.
        doc.TotalCost = doc.BulkValue + doc.PackingCost;

        // ---- Apportion the total cost across the packs ---------------------
        // Each pack item gets a share of the total cost in proportion to the
        // bulk quantity it used.
        var seq = 0;
        // apportioned keeps a running total of the shares already handed out, so the last line can
        // take whatever is left.
        var apportioned = 0m;
        foreach (var l in lines)
        {
            if (!items.TryGetValue(l.ItemId, out var item))
                throw new PostingException("A pack item no longer exists.");

            var lineBulk = R3(l.PackSize * l.Qty);
            seq++;

            // Example: TotalCost 100 across lines using 1 and 2 of a packedQty of 3. The first
            // line gets R2(33.333) = 33.33, and the last gets 100 − 33.33 = 66.67, so the shares
            // always add up exactly to TotalCost.
            var lineValue = seq == lines.Count
                ? doc.TotalCost - apportioned                       // the rounding remainder lands here
                : R2(packedQty > 0 ? doc.TotalCost * lineBulk / packedQty : 0);
            apportioned += lineValue;

            // Qty is known to be positive here, so the division is safe. The cost per pack is
            // rounded to four places.
            var unitCost = R4(lineValue / l.Qty);

            // Listing prices
            if (l.Mrp is > 0) item.Mrp = l.Mrp.Value;
            // Positive request prices overwrite the item master. The check below then covers a
            // request price mixed with a stored one, such as a new sale price above an old MRP.
            if (l.SalePrice is > 0) item.SalePrice = l.SalePrice.Value;
            if (item.Mrp > 0 && item.SalePrice > item.Mrp)
                throw new PostingException($"{item.Name}: selling price is more than MRP.");

            var line = new RepackLine
            {
                DocumentId = doc.Id,
                LineNo = seq,
                ItemId = item.Id,
                ItemCode = item.Code,
                ItemName = item.Name,
                UnitCode = units.GetValueOrDefault(item.UnitId, "NOS"),
                PackSize = l.PackSize,
                Qty = l.Qty,
                BulkQty = lineBulk,
                UnitCost = unitCost,
                Value = lineValue,
                Mrp = item.Mrp,
                SalePrice = item.SalePrice
            };

            // A lot is created when asked for, when the item tracks batches,
            // or when the packs carry an expiry date.
            if (req.CreateLots || item.TrackBatches || req.ExpiryDate is not null)
            {
                // Each earlier lot in this loop is added to the context before the next call, so
                // NextLotBarcodeAsync sees it through the change tracker and does not hand out the
                // same barcode twice.
                var lot = await NextLotBarcodeAsync(date, ct);

                // Every lot from one repack shares the document number as BatchNo and differs only
                // by barcode. The lot's landing cost is this line's unit cost.
                var batch = new Batch
                {
                    CompanyId = companyId,
                    ItemId = item.Id,
                    BatchNo = doc.Number,
                    LotBarcode = lot,
                    Mrp = item.Mrp,
                    SalePrice = item.SalePrice,
                    WholesalePrice = item.WholesalePrice,
                    LandingCost = unitCost,
                    MfgDate = doc.MfgDate,
                    ExpiryDate = req.ExpiryDate,
                    SourceDocumentId = doc.Id
                };
                _db.Batches.Add(batch);

                line.BatchId = batch.Id;
                line.BatchNo = batch.BatchNo;
                line.LotBarcode = lot;
            }

            // Pack item's landing cost moves toward this repack's cost.
            var existing = await _stock.OnHandAsync(companyId, branchId, item.Id, ct: ct);
            // This is a weighted average of existing stock and the new packs. Example: 10 on hand
            // at 2.00 plus a line worth 33.33 for 10 packs gives (20 + 33.33) / 20 = 2.6665. With
            // no stock or no prior cost, the unit cost is used as it is.
            item.LandingCost = existing > 0 && item.LandingCost > 0
                ? R4((existing * item.LandingCost + lineValue) / (existing + l.Qty))
                : unitCost;

            // Margin is worked out on cost, not on price. A sale price of 12 over a landing cost
            // of 10 gives 20.
            if (item.SalePrice > 0 && item.LandingCost > 0)
                item.MarginPercent = Math.Round(
                    (item.SalePrice - item.LandingCost) / item.LandingCost * 100, 2);

            // The pack item keeps a record of which bulk item it is filled from and how much bulk
            // goes into one pack.
            item.RepackFromItemId = bulk.Id;
            item.RepackPackSize = l.PackSize;

            doc.Lines.Add(line);
        }

        doc.TotalPacks = (int)doc.Lines.Sum(l => l.Qty);
        _db.RepackEntries.Add(doc);

        // ---- Stock -----------------------------------------------------------
        // Bulk goes out first, then each pack item comes in.
        AddMovement(doc, bulk.Id, doc.BulkBatchId, MovementType.RepackOut, null,
            -doc.BulkQty, doc.BulkUnitCost);

        foreach (var line in doc.Lines)
            AddMovement(doc, line.ItemId, line.BatchId, MovementType.RepackIn, line.Id,
                line.Qty, line.UnitCost);

        // The document, lines, lots, item updates and movements are all saved together in this one
        // call.
        await _db.SaveChangesAsync(ct);
        return doc;
    }

    // ----------------------------------------------------------- cancel --

    public async Task CancelAsync(
        Guid companyId, Guid branchId, Guid id, string? reason, CancellationToken ct = default)
    {
        // The entry must belong to the given branch. A missing entry and one from another branch
        // give the same error.
        var doc = await _db.RepackEntries
            .Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id && d.BranchId == branchId, ct)
            ?? throw new PostingException("Repack entry not found.");

        // Only a posted entry can be cancelled, so a second cancel is refused.
        if (doc.Status != DocumentStatus.Posted)
            throw new PostingException("This repack is already cancelled.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // Cancelling is refused when the original repack date falls on or before the lock date.
        if (company.BooksLockedUpTo is { } lockD && doc.Date <= lockD)
            throw new PostingException($"Books are locked up to {lockD:dd-MM-yyyy}.");

        // Pulling the bulk back means the pack stock has to come off first —
        // so it must all still be in stock.
        var blockAll = await _settings.GetBoolAsync(
            companyId, "stock.blockNegative", branchId, null);

        var ids = doc.Lines.Select(l => l.ItemId).ToList();
        var items = await _db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);

        foreach (var l in doc.Lines)
        {
            // Pack items that no longer exist are skipped here. Items that allow negative stock
            // are also skipped, unless the company setting blocks negatives everywhere.
            if (!items.TryGetValue(l.ItemId, out var item)) continue;
            if (!blockAll && item.AllowNegativeStock) continue;

            // Stock is checked against the line's own lot when one was created, and otherwise
            // against the whole item.
            var have = await _stock.OnHandAsync(companyId, branchId, l.ItemId, l.BatchId, ct);
            if (have < l.Qty)
                throw new PostingException(
                    $"{l.ItemName}: only {have:0.###} packs left, {l.Qty:0.###} needed to cancel. " +
                    "Some packs are already sold.");
        }

        // Reversing movements rather than deleting — the original activity stays
        // visible in the ledger.
        var movements = await _db.StockMovements.AsNoTracking()
            .Where(m => m.DocumentId == doc.Id).ToListAsync(ct);

        // Reversals are dated today, but never earlier than the movement they reverse.
        var date = DateOnly.FromDateTime(DateTime.Now);
        foreach (var m in movements)
        {
            // Type, line link and cost are kept, and In and Out are swapped, so each reversal
            // cancels its original exactly. Read without tracking, the originals stay unchanged.
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = m.CompanyId,
                BranchId = m.BranchId,
                ItemId = m.ItemId,
                BatchId = m.BatchId,
                Type = m.Type,
                Date = date < m.Date ? m.Date : date,
                DocumentId = m.DocumentId,
                DocumentLineId = m.DocumentLineId,
                DocumentNumber = doc.Number + " (cancelled)",
                InQty = m.OutQty,
                OutQty = m.InQty,
                UnitCost = m.UnitCost,
                Value = m.Value
            });
        }

        doc.Status = DocumentStatus.Cancelled;
        // A blank reason is stored as "Cancelled".
        doc.CancelReason = N(reason) ?? "Cancelled";

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A signed quantity is split into InQty or OutQty, and the value is the absolute quantity
    /// times the unit cost, rounded to cents. Date, document Id and number are copied from the
    /// entry.
    /// </summary>
    private void AddMovement(RepackEntry doc, Guid itemId, Guid? batchId,
        MovementType type, Guid? lineId, decimal signedQty, decimal unitCost)
    {
        _db.StockMovements.Add(new StockMovement
        {
            CompanyId = doc.CompanyId,
            BranchId = doc.BranchId,
            ItemId = itemId,
            BatchId = batchId,
            Type = type,
            Date = doc.Date,
            DocumentId = doc.Id,
            DocumentLineId = lineId,
            DocumentNumber = doc.Number,
            InQty = signedQty > 0 ? signedQty : 0,
            OutQty = signedQty < 0 ? -signedQty : 0,
            UnitCost = unitCost,
            Value = R2(Math.Abs(signedQty) * unitCost)
        });
    }

    /// <summary>
    /// Next unused barcode in the YYMMDDNNNN series.
    /// </summary>
    private async Task<string> NextLotBarcodeAsync(DateOnly date, CancellationToken ct)
    {
        // The prefix is the date as YYMMDD, and a four-digit serial follows it.
        var prefix = date.ToString("yyMMdd");

        // Query filters are ignored so that batches those filters would hide still count as used
        // barcodes.
        var used = await _db.Batches.IgnoreQueryFilters()
            .Where(b => b.LotBarcode != null && b.LotBarcode.StartsWith(prefix))
            .Select(b => b.LotBarcode)
            .ToListAsync(ct);

        // A barcode is YYMMDD plus exactly four digits.
        var last = used
            .Select(s => s is { Length: 10 } t && int.TryParse(t[6..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();

        // Batches added in this unit of work but not yet saved are counted too, so several lots in
        // one repack each get a new serial.
        last = Math.Max(last, _db.ChangeTracker.Entries<Batch>()
            .Select(e => e.Entity.LotBarcode)
            .Where(s => s is not null && s.StartsWith(prefix) && s.Length == 10)
            .Select(s => int.TryParse(s![6..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max());

        while (true)
        {
            // Example: if the highest serial used under today's prefix is 0041, the first
            // candidate is prefix + "0042". A taken candidate moves on to 0043, and so on.
            var candidate = prefix + (++last).ToString("0000");

            // The lot barcode must not clash with an item barcode or item code.
            var taken = await _db.ItemBarcodes.AnyAsync(b => b.Barcode == candidate, ct)
                || await _db.Items.AnyAsync(i => i.Code == candidate, ct);

            if (!taken) return candidate;
        }
    }
}
