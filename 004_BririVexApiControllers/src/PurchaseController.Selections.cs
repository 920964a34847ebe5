/*
 * Turns a list of catalog items into purchase-entry selection rows for the client. Tax rates and
 * unit codes for all items are loaded up front in two queries, then looked up per item. Stock and
 * batches are read one item at a time. Each item yields an item-level row with total stock,
 * followed by rows for its batches, or only the requested batch when one is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Common;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController : ControllerBase
{
    async Task<List<object>> BuildSelectionsAsync(List<BririVex.Domain.Catalog.Item> items, Guid? onlyBatch = null)
    {
        var taxIds = items.Select(i => i.TaxRateId).ToList();
        var taxRatesById = await db.TaxRates.AsNoTracking()
            .Where(t => taxIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id);
        var unitIds = items.Select(i => i.UnitId).ToList();
        var units = await db.Units.AsNoTracking()
            .Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code);
        var selections = new List<object>();
        foreach (var i in items)
        {
            // A tax rate that is not found leaves t null, so the row reports a rate of 0.
            taxRatesById.TryGetValue(i.TaxRateId, out var t);

            // Captures the current item, its tax rate and the unit lookup; a null batch gives an
            // item-level row with an empty batch number and null dates.
            object Selection(BririVex.Domain.Catalog.Batch? b, decimal stock) => new
            {
                itemId = i.Id, batchId = b?.Id, itemCode = i.Code, barcode = i.Barcodes.FirstOrDefault()?.Barcode,
                itemName = i.Name, unitCode = units.TryGetValue(i.UnitId, out var uc) ? uc : "",
                batchNumber = b?.BatchNo ?? "",
                expiryDate = b != null && b.ExpiryDate.HasValue ? b.ExpiryDate.Value.ToString("yyyy-MM-dd") : null,
                productionDate = b != null && b.MfgDate.HasValue ? b.MfgDate.Value.ToString("yyyy-MM-dd") : null,
                // Stock and rates are kept in the item's own unit, so its unit factor is 1.
                currentStock = FormatStockForClient(stock), unitFactor = 1m, stock2 = 0m, basePrice = i.PurchasePrice,
                taxRateId = i.TaxRateId, taxRatePercent = t?.GstPercent ?? 0m,
                lineQty = 0, lineUnitPrice = i.PurchasePrice
            };

            var totalStock = await stock.OnHandAsync(Company, Branch, i.Id);
            List<BririVex.Domain.Catalog.Batch> batches;
            // A requested batch is loaded by id alone, without checking its item or whether the
            // item tracks batches.
            if (onlyBatch is Guid ob)
                batches = await db.Batches.AsNoTracking().Where(b => b.Id == ob).ToListAsync();
            else if (i.TrackBatches)
                batches = await db.Batches.AsNoTracking().Where(b => b.ItemId == i.Id).ToListAsync();
            else
                batches = [];

            // When there are no batches, or the requested one is not found, the item falls back to
            // a single item-level row with total stock.
            if (batches.Count == 0)
            {
                selections.Add(Selection(null, totalStock));
                continue;
            }

            if (onlyBatch == null)
                selections.Add(Selection(null, totalStock));

            // The newest 20 are taken before the stock filter, so 20 taken with 3 of them empty
            // gives 17 batch rows, and older batches with stock are not listed.
            foreach (var b in batches.OrderByDescending(b => b.CreatedAtUtc).Take(20))
            {
                var bs = await stock.OnHandAsync(Company, Branch, i.Id, b.Id);
                // A requested batch is listed whatever its stock.
                if (bs <= 0 && onlyBatch == null) continue;
                selections.Add(Selection(b, bs));
            }
        }
        return selections;
    }

    /// <summary>A stock quantity as the client shows it: to three decimals, as stock is
    /// written elsewhere ("0.###").</summary>
    static decimal FormatStockForClient(decimal stock) => Math.Round(stock, 3);
}
