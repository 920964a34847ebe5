/*
 * Posts and cancels stock documents for one branch: receiving a transfer sent by another branch,
 * cancelling store entries, and recording production runs that consume components to make a
 * finished item. Each posting checks its input and the books lock date, draws a document number,
 * builds the document and its lines, and adds one stock movement per line. All of it is saved in
 * one SaveChangesAsync call at the end. Cancelling never deletes movements: ReverseAsync adds
 * mirror-image movements and cancels linked vouchers. Stock on hand comes from
 * StockService.OnHandAsync, and transfer lines are stored as JSON on the transfer record.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Organization;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>Posts the gate-pass set: Transfer In / Out and Damage IN / OUT.</summary>
public sealed class StoresService
{
    /// <summary>
    /// Every query and change in this class goes through this context, and each public method saves
    /// once at its end, so entities added by a call are written only if all of its checks pass.
    /// </summary>
    private readonly BririVexDbContext _db;
    private readonly DocumentNumberService _numbers;
    private readonly SettingsService _settings;
    private readonly StockService _stock;

    /// <summary>Serialisation used for the lines saved on a stock transfer.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public StoresService(BririVexDbContext db, DocumentNumberService numbers, SettingsService settings,
        StockService stock)
    {
        _db = db; _numbers = numbers; _settings = settings; _stock = stock;
    }

    /// <summary>
    /// Money values are rounded to two places with halves away from zero, so 2.345 becomes 2.35
    /// rather than the banker's result 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Unit costs keep four places with the same rule, so 1.23456 becomes 1.2346.
    /// </summary>
    private static decimal R4(decimal v) => Math.Round(v, 4, MidpointRounding.AwayFromZero);

    // ---------------------------------------------------------- gate passes

    /// <summary>
    /// Post a Goods Inward, Goods Issue or Damage entry. An issue sent to another branch also
    /// writes the StockTransfer that branch receives; a damage entry posts its loss as a voucher.
    /// </summary>
    public async Task<StoreDocument> PostStoreDocAsync(Guid companyId, Guid branchId, StoreDocRequest req,
        CancellationToken ct = default)
    {
        // As in production, rows with no item or zero quantity are dropped without error.
        var rows = req.Lines.Where(l => l.ItemId != Guid.Empty && l.Qty != 0).ToList();
        if (rows.Count == 0) throw new PostingException("Add at least one item.");
        if (rows.Any(l => l.Qty < 0)) throw new PostingException("Quantity must be greater than zero.");
        // A damage line takes its own reason, else the entry's, and it must be Damage or Expiry.
        if (req.Kind == StoreDocKind.Damage && rows.Any(l => !IsDamageReason(N(l.Reason) ?? req.Reason)))
            throw new PostingException("Choose Damage or Expiry as the reason.");
        // Only an issue is sent to another branch; ToBranchId is ignored on the other kinds.
        var to = req.Kind == StoreDocKind.GoodsIssue ? req.ToBranchId : null;
        if (to == branchId) throw new PostingException("Choose another branch to send the goods to.");
        if (to is { } tb && !await _db.Branches.AnyAsync(b => b.Id == tb && b.CompanyId == companyId, ct))
            throw new PostingException("The receiving branch does not exist.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        CheckLock(company.BooksLockedUpTo, date);

        var (items, batches, units) = await LoadAsync(rows.Select(l => l.ItemId), rows.Select(l => l.BatchId), ct);
        // Stock leaving the branch (issue, damage) must be on hand.
        if (req.Kind != StoreDocKind.GoodsInward)
            await CheckStockAsync(companyId, branchId, rows.Select(l => (l.ItemId, l.BatchId, l.Qty)), items, ct);

        // A transfer is numbered in the StockTransfer series, which the receipt's StockTransferIn
        // series answers; other entries in their own series.
        var doc = new StoreDocument
        {
            CompanyId = companyId, BranchId = branchId, Kind = req.Kind,
            Status = DocumentStatus.Posted, Date = date,
            Number = await _numbers.NextAsync(companyId, branchId, to != null ? DocumentType.StockTransfer
                : req.Kind switch
                {
                    StoreDocKind.GoodsInward => DocumentType.StockReceipt,
                    StoreDocKind.GoodsIssue => DocumentType.StockIssue,
                    _ => DocumentType.StockAdjustment,
                }, date, company.FinancialYearStartMonth, ct),
            OtherBranchId = to, Reason = N(req.Reason), Remarks = N(req.Remarks),
        };

        int i = 0;
        foreach (var l in rows)
        {
            if (!items.TryGetValue(l.ItemId, out var it)) throw new PostingException("An item on the entry no longer exists.");
            Batch? b = l.BatchId is { } bid ? batches.GetValueOrDefault(bid) : null;
            if (l.BatchId != null && (b == null || b.ItemId != it.Id))
                throw new PostingException($"{it.Name}: the batch does not belong to this item.");

            // A cost given on the line wins; otherwise the batch cost, landing cost, purchase price.
            var cost = l.UnitCost ?? CostOf(it, b);
            doc.Lines.Add(new StoreDocumentLine
            {
                DocumentId = doc.Id, LineNo = ++i, ItemId = it.Id, BatchId = b?.Id,
                ItemCode = it.Code, ItemName = it.Name, UnitCode = units.GetValueOrDefault(it.UnitId, "NOS"),
                Qty = l.Qty, UnitCost = R4(cost), Value = R2(l.Qty * cost),
                Reason = req.Kind == StoreDocKind.Damage ? NormalizeDamage(N(l.Reason) ?? req.Reason) : N(l.Reason),
            });
        }
        doc.TotalQty = doc.Lines.Sum(l => l.Qty);
        doc.TotalValue = doc.Lines.Sum(l => l.Value);
        _db.StoreDocuments.Add(doc);

        // Inward adds stock; an issue and a damage line (Damaged or Expiry) take it out.
        foreach (var l in doc.Lines)
            AddMovement(companyId, branchId, l.ItemId, l.BatchId,
                req.Kind == StoreDocKind.GoodsInward ? MovementType.StockIn
                : req.Kind == StoreDocKind.GoodsIssue ? MovementType.AdjustmentOut
                : l.Reason == "Expiry" ? MovementType.Expiry : MovementType.Damaged,
                date, doc.Id, l.Id, doc.Number, req.Kind == StoreDocKind.GoodsInward ? l.Qty : -l.Qty, l.UnitCost);

        // The receiving branch sees the transfer as pending until it books the receipt.
        if (to is { } toBranch)
        {
            var t = new StockTransfer
            {
                Number = doc.Number, Date = date, FromBranchId = branchId, ToBranchId = toBranch,
                Status = DocumentStatus.Posted, Remarks = doc.Remarks,
                LinesJson = JsonSerializer.Serialize(doc.Lines.Select(l => new TransferLine
                {
                    ItemId = l.ItemId, BatchId = l.BatchId, ItemCode = l.ItemCode, ItemName = l.ItemName,
                    UnitCode = l.UnitCode, Qty = l.Qty, UnitCost = l.UnitCost,
                }).ToList(), Json),
            };
            _db.StockTransfers.Add(t);
            doc.TransferId = t.Id;
        }

        // Damaged or expired stock is a loss: debit the adjustment ledger, credit stock.
        if (req.Kind == StoreDocKind.Damage)
            await PostVoucherAsync(doc, SystemAccount.StockAdjustment, SystemAccount.Stock, $"Damage {doc.Number}", ct);

        await _db.SaveChangesAsync(ct);
        return doc;
    }

    /// <summary>Receive a transfer sent to this branch as a Transfer In entry.</summary>
    public async Task<StoreDocument> ReceiveTransferAsync(Guid companyId, Guid branchId, Guid transferId,
        DateOnly? date, string remarks, CancellationToken ct = default)
    {
        // The transfer is fetched by id alone, so the branch, status and received checks that
        // follow are what keep a branch from receiving someone else's transfer.
        var t = await _db.StockTransfers.FirstOrDefaultAsync(x => x.Id == transferId, ct)
                ?? throw new PostingException("Transfer not found.");
        if (t.ToBranchId != branchId) throw new PostingException("This transfer is addressed to another branch.");
        // A transfer whose sending entry was cancelled has its status set to Cancelled by
        // CancelStoreDocAsync, and this check rejects it.
        if (t.Status != DocumentStatus.Posted) throw new PostingException("This transfer was cancelled by the sending branch.");
        if (t.Received) throw new PostingException("This transfer has already been received.");

        // FirstAsync throws if the company row is missing; the company supplies the lock date and
        // the financial year start month used for numbering.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // With no date given, the server's local clock decides today's date.
        var d = date ?? DateOnly.FromDateTime(DateTime.Now);
        // A receipt dated the day before dispatch is refused, while a receipt on the dispatch date
        // itself is allowed.
        if (d < t.Date)
            throw new PostingException($"Receipt date cannot be before the dispatch date {t.Date:dd-MM-yyyy}.");
        CheckLock(company.BooksLockedUpTo, d);

        // The sending branch may not be found; then the reason text simply ends after "from".
        var from = await _db.Branches.FirstOrDefaultAsync(b => b.Id == t.FromBranchId, ct);
        // A JSON value of null deserialises to null and becomes an empty list, which gives a
        // posted entry with no lines and zero totals.
        var lines = JsonSerializer.Deserialize<List<TransferLine>>(t.LinesJson, Json) ?? new List<TransferLine>();

        var doc = new StoreDocument
        {
            CompanyId = companyId, BranchId = branchId, Kind = StoreDocKind.GoodsInward,
            Status = DocumentStatus.Posted, Date = d,
            Number = await _numbers.NextAsync(companyId, branchId, DocumentType.StockTransferIn, d,
                company.FinancialYearStartMonth, ct),
            OtherBranchId = t.FromBranchId, TransferId = t.Id,
            Reason = "Transfer " + t.Number + " from " + from?.Name, Remarks = N(remarks),
        };

        // Line numbers start at 1 and follow the order of the saved transfer lines.
        int i = 0;
        foreach (var l in lines)
            doc.Lines.Add(new StoreDocumentLine
            {
                DocumentId = doc.Id, LineNo = ++i, ItemId = l.ItemId, BatchId = l.BatchId,
                ItemCode = l.ItemCode, ItemName = l.ItemName, UnitCode = l.UnitCode,
                Qty = l.Qty, UnitCost = l.UnitCost, Value = R2(l.Qty * l.UnitCost),
            });

        // Totals add the lines' already rounded values, so they match the sum of the lines
        // exactly.
        doc.TotalQty = doc.Lines.Sum(l => l.Qty);
        doc.TotalValue = doc.Lines.Sum(l => l.Value);

        _db.StoreDocuments.Add(doc);
        // Each movement is linked by the document and line Id values, which are read here before
        // the save.
        foreach (var l in doc.Lines)
            AddMovement(companyId, branchId, l.ItemId, l.BatchId, MovementType.StockIn,
                d, doc.Id, l.Id, doc.Number, l.Qty, l.UnitCost);

        // The sending branch's record is marked received so it shows as done.
        t.Received = true;
        // The new entry, its lines, the movements and the Received flag are written together in
        // this one save.
        await _db.SaveChangesAsync(ct);
        return doc;
    }

    /// <summary>Cancel a store document.</summary>
    public async Task CancelStoreDocAsync(Guid companyId, Guid branchId, Guid id, string reason,
        CancellationToken ct = default)
    {
        // Filtering on branchId as well as id means an entry can only be cancelled from the branch
        // that holds it.
        var doc = await _db.StoreDocuments.Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id && d.BranchId == branchId, ct)
                  ?? throw new PostingException("Entry not found.");
        if (doc.Status != DocumentStatus.Posted) throw new PostingException("This entry is already cancelled.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // The lock is checked against the entry's own date, not today's date.
        CheckLock(company.BooksLockedUpTo, doc.Date);

        // A transfer out updates the other branch's inbox.
        if (doc.TransferId is { } tid)
        {
            // FirstAsync throws if the linked transfer record no longer exists.
            var t = await _db.StockTransfers.FirstAsync(x => x.Id == tid, ct);
            // Cancelling the sending side is blocked once the transfer is received; otherwise the
            // transfer becomes Cancelled, which drops it from PendingTransfersAsync and makes
            // ReceiveTransferAsync reject it.
            if (doc.Kind == StoreDocKind.GoodsIssue)
            {
                if (t.Received) throw new PostingException(
                    "The receiving branch has already received this transfer. Ask them to cancel the receipt first.");
                t.Status = DocumentStatus.Cancelled;
            }
            else
                t.Received = false;
        }
        if (doc.Kind == StoreDocKind.GoodsInward)
        {
            // Cancelling stock in takes stock back out — make sure that is still possible.
            var items = await _db.Items.Where(i => doc.Lines.Select(l => l.ItemId).Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
            // Every stock-in entry, a received transfer included, has its lines checked against
            // current stock before the reversal removes them.
            await CheckStockAsync(companyId, branchId, doc.Lines.Select(l => (l.ItemId, l.BatchId, l.Qty)), items, ct);
        }

        // Reversal runs before the status change, and both are saved together in the save below.
        await ReverseAsync(doc.Id, doc.Number, ct);
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelReason = N(reason) ?? "Cancelled";
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Transfers sent to this branch that have not been received.</summary>
    public Task<List<StockTransfer>> PendingTransfersAsync(Guid branchId, CancellationToken ct = default)
        => _db.StockTransfers.AsNoTracking()
            .Where(t => t.ToBranchId == branchId && t.Status == DocumentStatus.Posted && !t.Received)
            .OrderBy(t => t.Date).ThenBy(t => t.Number).ToListAsync(ct);

    // ------------------------------------------------------------ production

    /// <summary>
    /// Produce stock from raw materials / components. For every component the
    /// stock is reduced and its cost accumulated; the finished item is then added at
    /// total cost ÷ quantity. The finished item can be given its own lot + cost inline.
    /// </summary>
    public async Task<ProductionEntry> PostProductionAsync(Guid companyId, Guid branchId, ProductionRequest req,
        CancellationToken ct = default)
    {
        // Qty must be positive, which also keeps the unit cost division below from dividing by
        // zero.
        if (req.Qty <= 0) throw new PostingException("Enter the quantity produced.");
        if (req.OtherCost < 0) throw new PostingException("Other cost cannot be negative.");

        // Rows with no item or zero quantity are dropped without error, so blank grid rows are
        // ignored.
        var comps = req.Lines.Where(l => l.ItemId != Guid.Empty && l.Qty != 0).ToList();
        if (comps.Count == 0) throw new PostingException("Add the raw materials / components consumed.");
        // After zero rows are removed, any remaining negative quantity is rejected.
        if (comps.Any(l => l.Qty < 0)) throw new PostingException("Component quantity must be greater than zero.");
        if (comps.Any(l => l.ItemId == req.FinishedItemId))
            throw new PostingException("The finished item cannot be its own component.");
        // Dates are compared only when both are given, so an expiry with no manufacturing date
        // passes here.
        if (req.ExpiryDate is { } exp && req.MfgDate is { } mfg && exp < mfg)
            throw new PostingException("Expiry date is before the manufacturing date.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        CheckLock(company.BooksLockedUpTo, date);

        // The finished item is loaded together with the components so that one lookup serves both.
        var (items, batches, units) = await LoadAsync(
            comps.Select(l => l.ItemId).Append(req.FinishedItemId), comps.Select(l => l.BatchId), ct);
        if (!items.TryGetValue(req.FinishedItemId, out var fg))
            throw new PostingException("Choose the finished item.");
        // Lines for the same item and batch are grouped, so two rows of 3 and 4 are checked
        // against 7 on hand.
        await CheckStockAsync(companyId, branchId, comps.Select(l => (l.ItemId, l.BatchId, l.Qty)), items, ct);

        // UnitCode falls back to "NOS" when the item's unit row is missing, and MfgDate falls back
        // to the posting date.
        var doc = new ProductionEntry
        {
            CompanyId = companyId, BranchId = branchId, Status = DocumentStatus.Posted,
            Number = await _numbers.NextAsync(companyId, branchId, DocumentType.Production, date,
                company.FinancialYearStartMonth, ct),
            Date = date, FinishedItemId = fg.Id, ItemCode = fg.Code, ItemName = fg.Name,
            UnitCode = units.GetValueOrDefault(fg.UnitId, "NOS"), Qty = req.Qty,
            OtherCost = R2(req.OtherCost), MfgDate = req.MfgDate ?? date, ExpiryDate = req.ExpiryDate,
            Remarks = N(req.Remarks),
        };

        // Component lines and their cost.
        int i = 0;
        foreach (var l in comps)
        {
            if (!items.TryGetValue(l.ItemId, out var it)) throw new PostingException("A component no longer exists.");
            // An unknown batch id gives null here and fails the ownership check below, just like a
            // batch of another item.
            Batch? b = l.BatchId is { } bid ? batches.GetValueOrDefault(bid) : null;
            if (l.BatchId != null && (b == null || b.ItemId != it.Id))
                throw new PostingException($"{it.Name}: the batch does not belong to this item.");

            // The batch cost is used first, then the item's landing cost, then its purchase price.
            var cost = CostOf(it, b);
            // UnitCost is rounded to four places but Value uses the unrounded cost: 3 units at
            // 1.23456 give UnitCost 1.2346 and Value R2(3.70368) = 3.70.
            doc.Lines.Add(new ProductionLine
            {
                DocumentId = doc.Id, LineNo = ++i, ItemId = it.Id, BatchId = b?.Id,
                ItemCode = it.Code, ItemName = it.Name, UnitCode = units.GetValueOrDefault(it.UnitId, "NOS"),
                Qty = l.Qty, UnitCost = R4(cost), Value = R2(l.Qty * cost),
            });
        }
        // Example: components worth 100.00 plus other cost 20.00 give a total of 120.00, and for
        // Qty 8 the unit cost is 15.0000.
        doc.ComponentCost = doc.Lines.Sum(l => l.Value);
        doc.TotalCost = doc.ComponentCost + doc.OtherCost;
        doc.UnitCost = R4(doc.TotalCost / doc.Qty);

        // Optionally give the finished item its own lot + cost now. This is what
        // turns a production run into a trackable batch.
        if (req.CreateBatch || fg.TrackBatches || !string.IsNullOrWhiteSpace(req.BatchNo)
            || !string.IsNullOrWhiteSpace(req.LotBarcode) || req.ExpiryDate != null)
        {
            // A blank lot barcode is replaced by the next generated one for the posting date.
            var lot = N(req.LotBarcode) ?? await NextLotBarcodeAsync(date, ct);
            // A lot code must not match any batch lot, item barcode or item code, so a scan of it
            // has only one meaning.
            var lotTaken = await _db.Batches.AnyAsync(b => b.LotBarcode == lot, ct)
                           || await _db.ItemBarcodes.AnyAsync(b => b.Barcode == lot, ct)
                           || await _db.Items.AnyAsync(i => i.Code == lot, ct);
            if (lotTaken) throw new PostingException($"Lot barcode {lot} is already in use.");

            // The batch number defaults to the production number, selling prices come from the
            // finished item, and the batch cost is this run's unit cost.
            var lotBatch = new Batch
            {
                CompanyId = companyId, ItemId = fg.Id, BatchNo = N(req.BatchNo) ?? doc.Number,
                LotBarcode = lot, Mrp = fg.Mrp, SalePrice = fg.SalePrice,
                WholesalePrice = fg.WholesalePrice, LandingCost = doc.UnitCost,
                MfgDate = doc.MfgDate, ExpiryDate = req.ExpiryDate, SourceDocumentId = doc.Id,
            };
            _db.Batches.Add(lotBatch);
            doc.BatchId = lotBatch.Id;
            doc.BatchNo = lotBatch.BatchNo;
            doc.LotBarcode = lot;
        }

        // Weighted-average the finished item's cost.
        var onHand = await _stock.OnHandAsync(companyId, branchId, fg.Id, null, ct);
        // Example: 10 on hand at 12.00 plus a run costing 120.00 for 8 gives (120 + 120) / 18 =
        // 13.3333; with no stock or no cost the run's unit cost is used.
        fg.LandingCost = onHand > 0 && fg.LandingCost > 0
            ? R4((onHand * fg.LandingCost + doc.TotalCost) / (onHand + doc.Qty))
            : doc.UnitCost;

        _db.ProductionEntries.Add(doc);

        // Components are passed as negative quantities, so AddMovement records them as OutQty.
        foreach (var l in doc.Lines)
            AddMovement(companyId, branchId, l.ItemId, l.BatchId, MovementType.ProductionConsume, date,
                doc.Id, l.Id, doc.Number, -l.Qty, l.UnitCost);
        // The finished-goods movement has no line id and uses the new lot batch, if one was
        // created.
        AddMovement(companyId, branchId, fg.Id, doc.BatchId, MovementType.ProductionProduced, date,
            doc.Id, null, doc.Number, doc.Qty, doc.UnitCost);

        // The entry, lines, any new batch, the item's new cost and all movements are saved
        // together here.
        await _db.SaveChangesAsync(ct);
        return doc;
    }

    /// <summary>Cancel a production entry — returns the components and removes the finished stock.</summary>
    public async Task CancelProductionAsync(Guid companyId, Guid branchId, Guid id, string reason,
        CancellationToken ct = default)
    {
        var doc = await _db.ProductionEntries.FirstOrDefaultAsync(d => d.Id == id && d.BranchId == branchId, ct)
                  ?? throw new PostingException("Production entry not found.");
        if (doc.Status != DocumentStatus.Posted) throw new PostingException("This production is already cancelled.");
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // As with store entries, the lock is checked against the production date.
        CheckLock(company.BooksLockedUpTo, doc.Date);

        // Reversing returns the components and takes the finished item back out — but
        // only if that stock is still there. Check the finished item, which is what
        // CheckStockAsync understands; getting components back is always possible.
        var finished = await _db.Items.Where(i => i.Id == doc.FinishedItemId)
                               .ToDictionaryAsync(i => i.Id, ct);
        // Only the finished item, in its produced batch, is checked; the components are returned
        // by the reversal and need no check.
        await CheckStockAsync(companyId, branchId,
            new[] { (doc.FinishedItemId, doc.BatchId, doc.Qty) }, finished, ct);

        // Reversal works on the movements saved under this production's id, so it swaps both the
        // consumption and the produced rows.
        await ReverseAsync(doc.Id, doc.Number, ct);
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelReason = N(reason) ?? "Cancelled";
        await _db.SaveChangesAsync(ct);
    }

    // ------------------------------------------------------------ helpers

    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static bool IsDamageReason(string? r) => NormalizeDamage(r) != null;

    private static string? NormalizeDamage(string? r) => r?.Trim().ToLowerInvariant() switch
    {
        "damage" or "damaged" => "Damage",
        "expiry" or "expired" => "Expiry",
        _ => null,
    };

    /// <summary>
    /// A date equal to the lock date is also refused, because the check uses less than or equal.
    /// </summary>
    private static void CheckLock(DateOnly? locked, DateOnly date)
    {
        if (locked != null && date <= locked.Value)
            throw new PostingException($"Books are locked up to {locked:dd-MM-yyyy}.");
    }

    /// <summary>Cost of one unit, preferring the batch's own cost.</summary>
    private static decimal CostOf(Item item, Batch? batch)
        => batch is { LandingCost: > 0 } ? batch.LandingCost
         : item.LandingCost > 0 ? item.LandingCost
         : item.PurchasePrice;

    /// <summary>
    /// Ids are deduplicated, and items or batches not found are simply missing from the
    /// dictionaries; callers check with TryGetValue.
    /// </summary>
    private async Task<(Dictionary<Guid, Item>, Dictionary<Guid, Batch>, Dictionary<Guid, string>)> LoadAsync(
        IEnumerable<Guid> itemIds, IEnumerable<Guid?> batchIds, CancellationToken ct)
    {
        var ids = itemIds.Distinct().ToList();
        // Lines without a batch send null ids, which are skipped here.
        var bids = batchIds.Where(b => b.HasValue).Select(b => b!.Value).Distinct().ToList();

        var items = await _db.Items.Where(i => ids.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var batches = await _db.Batches.Where(b => bids.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        var unitIds = items.Values.Select(i => i.UnitId).Distinct().ToList();
        var units = await _db.Units.Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code, ct);
        return (items, batches, units);
    }

    private async Task CheckStockAsync(Guid companyId, Guid branchId,
        IEnumerable<(Guid ItemId, Guid? BatchId, decimal Qty)> needs, Dictionary<Guid, Item> items,
        CancellationToken ct)
    {
        // When the blockNegative setting is on, every item is checked; when it is off, items
        // flagged AllowNegativeStock are let through.
        bool blockAll = await _settings.GetBoolAsync(companyId, "stock.blockNegative", branchId);
        foreach (var g in needs.GroupBy(n => (n.ItemId, n.BatchId)))
        {
            // Items missing from the passed dictionary are skipped rather than treated as out of
            // stock.
            if (!items.TryGetValue(g.Key.ItemId, out var item)) continue;
            if (!blockAll && item.AllowNegativeStock) continue;

            // Example: a need of 7 against 5.5 on hand throws "only 5.5 in stock", since the
            // format drops trailing zeros.
            var need = g.Sum(x => x.Qty);
            var have = await _stock.OnHandAsync(companyId, branchId, item.Id, g.Key.BatchId, ct);
            if (have < need)
                throw new PostingException($"{item.Name}: only {have:0.###} in stock.");
        }
    }

    /// <summary>
    /// One signed quantity drives both columns: -5 at 2.50 gives OutQty 5, InQty 0 and Value 12.50,
    /// because the value always uses the absolute quantity.
    /// </summary>
    private void AddMovement(Guid companyId, Guid branchId, Guid itemId, Guid? batchId, MovementType type,
        DateOnly date, Guid docId, Guid? lineId, string number, decimal signedQty, decimal unitCost)
    {
        _db.StockMovements.Add(new StockMovement
        {
            CompanyId = companyId, BranchId = branchId, ItemId = itemId, BatchId = batchId,
            Type = type, Date = date, DocumentId = docId, DocumentLineId = lineId, DocumentNumber = number,
            InQty = signedQty > 0 ? signedQty : 0,
            OutQty = signedQty < 0 ? -signedQty : 0,
            UnitCost = unitCost, Value = R2(Math.Abs(signedQty) * unitCost),
        });
    }

    private async Task ReverseAsync(Guid docId, string number, CancellationToken ct)
    {
        // AsNoTracking reads only saved rows, so movements added earlier in the same unsaved
        // session are not reversed.
        var rows = await _db.StockMovements.AsNoTracking().Where(m => m.DocumentId == docId).ToListAsync(ct);
        // Each reversal keeps the original type and cost, swaps InQty and OutQty, and is dated
        // today or the original date, whichever is later.
        foreach (var m in rows)
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = m.CompanyId, BranchId = m.BranchId, ItemId = m.ItemId, BatchId = m.BatchId,
                Type = m.Type,
                Date = DateOnly.FromDateTime(DateTime.Now) < m.Date ? m.Date : DateOnly.FromDateTime(DateTime.Now),
                DocumentId = m.DocumentId, DocumentLineId = m.DocumentLineId,
                DocumentNumber = number + " (cancelled)",
                InQty = m.OutQty, OutQty = m.InQty, UnitCost = m.UnitCost, Value = m.Value,
            });

        // Posted vouchers sourced from this document are cancelled along with its stock.
        foreach (var v in await _db.Vouchers.Where(v => v.SourceDocumentId == docId && v.Status == DocumentStatus.Posted).ToListAsync(ct))
            v.Status = DocumentStatus.Cancelled;
    }

    private async Task PostVoucherAsync(StoreDocument doc, SystemAccount debit, SystemAccount credit,
        string narration, CancellationToken ct)
    {
        if (doc.TotalValue == 0) return;
        var dr = await AccountAsync(doc.CompanyId, debit, ct);
        var cr = await AccountAsync(doc.CompanyId, credit, ct);
        var v = new Voucher
        {
            CompanyId = doc.CompanyId, BranchId = doc.BranchId, Status = DocumentStatus.Posted,
            Type = VoucherType.Journal, Number = doc.Number, Date = doc.Date,
            SourceDocumentId = doc.Id, Narration = narration,
        };
        v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = dr, Debit = doc.TotalValue, Narration = narration });
        v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = cr, Credit = doc.TotalValue, Narration = narration });
        _db.Vouchers.Add(v);
    }

    private async Task<Guid> AccountAsync(Guid companyId, SystemAccount sys, CancellationToken ct)
    {
        var id = await _db.Accounts.Where(a => a.CompanyId == companyId && a.System == sys).Select(a => a.Id).FirstOrDefaultAsync(ct);
        return id != Guid.Empty ? id
            : throw new PostingException($"Default account '{sys}' is not set up (Settings → Default posting accounts).");
    }

    /// <summary>yyMMdd plus the next four digits, e.g. 2607150001.</summary>
    private async Task<string> NextLotBarcodeAsync(DateOnly date, CancellationToken ct)
    {
        // Lot codes are the yyMMdd prefix followed by a four-digit counter.
        var prefix = date.ToString("yyMMdd");
        // IgnoreQueryFilters makes batches hidden by global filters still count, so their codes
        // are not issued again.
        var existing = await _db.Batches.IgnoreQueryFilters()
            .Where(b => b.LotBarcode != null && b.LotBarcode.StartsWith(prefix))
            .Select(b => b.LotBarcode!).ToListAsync(ct);
        // Only 10-character codes are parsed, and other codes count as 0; with prefix P and P0003
        // saved, the next code is P0004.
        var next = existing.Select(s => s.Length == 10 && int.TryParse(s.AsSpan(6), out var n) ? n : 0)
                           .DefaultIfEmpty(0).Max();
        // Also count anything tracked in this session but not yet saved.
        next = Math.Max(next, _db.ChangeTracker.Entries<Batch>()
            .Select(e => e.Entity.LotBarcode)
            .Where(s => s != null && s.StartsWith(prefix) && s.Length == 10)
            .Select(s => int.TryParse(s!.AsSpan(6), out var n) ? n : 0)
            .DefaultIfEmpty(0).Max());
        // The counter is zero-padded to four digits and starts at 0001 when no code exists for the
        // day.
        return prefix + (next + 1).ToString("0000");
    }
}
