/*
 * Works out on-hand stock from the movement ledger and turns a scanned code into priced sale
 * candidates. ScanAsync tries the code as a weighing-scale label, then a lot barcode, then a pack
 * barcode, then a plain item code, and stops at the first stage that finds items. It then loads
 * tax rates and unit codes in bulk and builds candidates through Candidate, calling OnHandAsync
 * once per item or per batch. TierPrice is a pure helper that works on the PriceTiers loaded with
 * each item.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;
using BririVex.Domain.Inventory;
using BririVex.Domain.Pricing;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Stock & scanning. On-hand is always derived = SUM(InQty) − SUM(OutQty)
/// over STOCK_MOVEMENT (append-only) — never stored.
/// </summary>
public sealed class StockService
{
    private readonly BririVexDbContext _db;
    private readonly SettingsService _settings;

    public StockService(BririVexDbContext db, SettingsService settings)
    {
        _db = db;
        _settings = settings;
    }

    /// <summary>
    /// With no batchId the sum covers every batch of the item, giving the item-wide total for this
    /// company and branch.
    /// </summary>
    public async Task<decimal> OnHandAsync(Guid companyId, Guid branchId, Guid itemId,
        Guid? batchId = null, CancellationToken ct = default)
    {
        var q = _db.StockMovements.Where(m => m.CompanyId == companyId && m.BranchId == branchId
            && m.ItemId == itemId);
        if (batchId is Guid b)
            q = q.Where(m => m.BatchId == b);
        // Sum the per-row movement quantity (InQty − OutQty) through the
        // portable helper, so the same query works on every provider.
        return await q.Select(m => m.InQty - m.OutQty).SumExactAsync(_db, ct);
    }

    /// <summary>
    /// The item's on-hand quantity (of one batch when batchId is given) at every branch of the
    /// company, one row per branch.
    /// </summary>
    public async Task<List<LocationStock>> ItemStockAllLocations(Guid companyId, Guid branchId, Guid itemId,
        Guid? batchId, CancellationToken ct = default)
    {
        var rows = new List<LocationStock>();
        foreach (var b in await _db.Branches.AsNoTracking().Where(x => x.CompanyId == companyId)
                     .OrderBy(x => x.Name).ToListAsync(ct))
            rows.Add(new LocationStock(b.Id, b.Name, await OnHandAsync(companyId, b.Id, itemId, batchId, ct)));
        return rows;
    }

    /// <summary>The item's on-hand quantity (of one batch when batchId is given) at the given branch.</summary>
    public async Task<List<LocationStock>> ItemStockByLocation(Guid companyId, Guid branchId, Guid itemId,
        Guid? batchId, CancellationToken ct = default)
        => (await ItemStockAllLocations(companyId, branchId, itemId, batchId, ct))
            .Where(r => r.BranchId == branchId).ToList();

    /// <summary>
    /// Understand what was scanned: a barcode, an internal batch/lot
    /// barcode, a weighing-scale label, an item PLU, or a plain code.
    /// </summary>
    public async Task<ScanResult> ScanAsync(
        Guid companyId, Guid branchId, string code, PricingMode mode,
        CancellationToken ct = default)
    {
        // Every lookup below is an exact equality match, so stray whitespace from a scanner would
        // otherwise miss.
        code = code.Trim();
        var qty = 1m;
        decimal? amount = null;

        var prefix = await _settings.GetAsync(
            companyId, "scale.prefix", branchId);
        var kindRaw = await _settings.GetAsync(
            companyId, "scale.valueKind", branchId);
        // Both settings are read per branch; a value kind that does not parse as a ScaleValueKind
        // falls back to PricePaise.
        var format = new ScaleBarcodeFormat(
            prefix, 5, 5,
            Enum.TryParse<ScaleValueKind>(kindRaw, out var k) ? k : ScaleValueKind.PricePaise,
            true);

        var items = new List<Item>();
        var batches = new List<Batch>();

        // Each later stage runs only while items is still empty, so a label that matches a scale
        // PLU never reaches the lot, pack or item-code lookups.
        if (ScaleBarcode.TryParse(code, format, out var scale))
        {
            items = await ItemQuery().Where(i => i.ScalePlu == scale.Plu).ToListAsync(ct);
            // A label without a weight leaves the quantity at 1; any amount is kept for the
            // quantity derivation at the end.
            qty = scale.QuantityKg ?? qty;
            amount = scale.Amount;
        }

        if (items.Count == 0)
        {
            // Only batches carrying this lot barcode are kept, so the candidates list just those
            // batches rather than every batch of the item.
            batches = await _db.Batches
                .Where(b => b.LotBarcode == code)
                .ToListAsync(ct);
            if (batches.Count > 0)
            {
                var ids = batches.Select(b => b.ItemId).ToList();
                items = await ItemQuery().Where(i => ids.Contains(i.Id)).ToListAsync(ct);
            }
        }

        var multiplier = 1m;
        if (items.Count == 0)
        {
            var packHit = await _db.ItemBarcodes.Where(b => b.Barcode == code)
                .ToListAsync(ct);
            if (packHit.Count > 0)
            {
                // A registered barcode can stand for a PACK (e.g. a box = 12
                // items): scanning it yields pack-size × quantity. The pack
                // quantity rides the line as a multiplier: +1 scan =
                // +pack-size items.
                multiplier = packHit[0].PackQty;
                // Every matching barcode's item is loaded, but the multiplier comes from the first
                // hit only.
                var ids = packHit.Select(b => b.ItemId).ToList();
                items = await ItemQuery().Where(i => ids.Contains(i.Id)).ToListAsync(ct);
            }
            else
            {
                items = await ItemQuery().Where(i => i.Code == code).ToListAsync(ct);
            }

            // Lot scans already have their batches; after a pack or code lookup, all batches of
            // batch-tracked items are loaded here. Scale-label hits skip this and always price at
            // item level.
            var batchItems = items.Where(i => i.TrackBatches).Select(i => i.Id).ToList();
            if (batchItems.Count > 0)
            {
                batches = await _db.Batches
                    .Where(b => batchItems.Contains(b.ItemId))
                    .ToListAsync(ct);
            }
        }
        // Example: a pack barcode with PackQty 12 gives 1 × 12 = 12; on the scale path the
        // multiplier stays 1, so the weight is unchanged.
        qty *= multiplier;

        var taxIds = items.Select(i => i.TaxRateId).Distinct().ToList();
        var taxRates = await _db.TaxRates.Where(t => taxIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, ct);
        var unitIds = items.Select(i => i.UnitId).Distinct().ToList();
        var units = await _db.Units.Where(u => unitIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Code, ct);

        var candidates = new List<ScanCandidate>();
        foreach (var item in items)
        {
            // A missing tax rate leaves tax null, which Candidate turns into zero GST and cess.
            taxRates.TryGetValue(item.TaxRateId, out var tax);
            var unit = units.GetValueOrDefault(item.UnitId, "NOS");
            var itemBatches = batches.Where(b => b.ItemId == item.Id).ToList();
            if (itemBatches.Count == 0)
            {
                var stock = await OnHandAsync(companyId, branchId, item.Id, ct: ct);
                candidates.Add(Candidate(item, null, tax, unit, stock, mode));
            }
            else
            {
                // Earliest expiry is offered first; batches without an expiry sort last.
                foreach (var b in itemBatches.OrderBy(b => b.ExpiryDate ?? DateOnly.MaxValue))
                {
                    var stock = await OnHandAsync(companyId, branchId, item.Id, b.Id, ct);
                    // Empty or negative batches are skipped only when there are alternatives, so a
                    // lone batch is still offered; if all of several batches are empty, the item
                    // yields no candidate.
                    if (stock <= 0 && itemBatches.Count > 1) continue;
                    candidates.Add(Candidate(item, b, tax, unit, stock, mode));
                }
            }
        }

        // For an amount label the quantity is derived from price: amount 90 at price 60 gives 1.5.
        // This runs only when a single candidate with a positive price makes the match
        // unambiguous.
        if (amount is decimal a && candidates.Count == 1 && candidates[0].Price > 0)
            qty = decimal.Round(a / candidates[0].Price, 3);

        return new ScanResult(code, qty, amount, candidates);
    }

    /// <summary>
    /// Every stage filters to active items, and PriceTiers is loaded eagerly so TierPrice needs no
    /// further query.
    /// </summary>
    private IQueryable<Item> ItemQuery() =>
        _db.Items.AsNoTracking().Include(i => i.PriceTiers).Where(i => i.IsActive);

    private static ScanCandidate Candidate(
        Item i, Batch? b, TaxRate? tax, string unit, decimal stock, PricingMode mode)
    {
        // Pricing-mode aware base price: RETAIL reads SalePrice,
        // WHOLESALE reads WholesalePrice. A batch may carry its own retail /
        // wholesale override; otherwise the item's. On a WHOLESALE scan with
        // WholesalePrice unset the engine falls back to SalePrice;
        // the retail base is never overridden by the wholesale one.
        var basePrice = mode == PricingMode.Wholesale
            ? (b is { WholesalePrice: > 0 } ? b.WholesalePrice
               : i.WholesalePrice > 0 ? i.WholesalePrice : i.SalePrice)
            : (b is { SalePrice: > 0 } ? b.SalePrice : i.SalePrice);
        // MRP and landing cost follow the price rule: a batch value is used only when above zero,
        // otherwise the item's.
        return new ScanCandidate(
            i.Id, b?.Id, i.Code, i.Name, i.LocalName, i.HsnCode, unit,
            b is { Mrp: > 0 } ? b.Mrp : i.Mrp,
            basePrice,
            tax?.GstPercent ?? 0m, tax?.CessPercent ?? 0m, i.PriceIncludesTax,
            b is { LandingCost: > 0 } ? b.LandingCost : i.LandingCost, stock,
            b?.ExpiryDate, b?.BatchNo);
    }

    /// <summary>
    /// Resolve an item's sale price for a given pricing mode + quantity:
    ///
    ///   "QtyTier, else BatchRetail (mode-chosen), else item price"
    ///
    ///   1. <b>Qty tier</b> — the best tier whose
    ///      min qty ≤ <paramref name="qty"/>, unscoped by batch (a tier list
    ///      prices the whole code). Null when no tier applies.
    ///   2. <b>Batch retail for the mode</b> — passed in as
    ///      <paramref name="basePrice"/> by the caller, which resolves RETAIL
    ///      → <c>Batch.SalePrice</c> (falling back to item) vs WHOLESALE →
    ///      <c>Batch.WholesalePrice</c> (falling back to item, which falls
    ///      back to SalePrice).
    ///   3. <b>Item flat price</b> — <paramref name="basePrice"/> already
    ///      falls back here when the batch override is absent/zero.
    ///
    /// Rationale: the qty tier is a demand-side
    /// volume discount and wins; the batch retail is the already-negotiated
    /// stock-side price.
    ///
    /// Pure (no DB), so the rule is unit-testable without a fixture.
    /// </summary>
    public static decimal TierPrice(Item item, PricingMode mode, decimal qty,
        decimal basePrice) =>
        item.PriceTiers
            .Where(t => t.Mode == mode
                && t.Level == null
                && t.MinQty > 0
                && qty >= t.MinQty
                && !t.IsDeleted)
            .OrderByDescending(t => t.MinQty)
            .Select(t => (decimal?)t.Price)
            .FirstOrDefault()
            ?? basePrice;
}

/// <summary>One branch's on-hand quantity of an item.</summary>
public sealed record LocationStock(Guid BranchId, string Name, decimal Qty);
