/*
 * Turns a list of catalog items into purchase-entry selection rows for the client. Tax rates and
 * unit codes for all items are loaded up front in two queries, then looked up per item. Stock and
 * batches are read one item at a time. Each item yields an item-level row with total stock,
 * followed by rows for its batches, or only the requested batch when one is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Contracts;
using BririVex.Application.Documents;
using BririVex.Domain.Common;

namespace BririVex.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/purchase")]
public sealed partial class PurchaseController : ControllerBase
{
    async Task<List<object>> BuildSelectionsAsync(List<BririVex.Domain.Catalog.Item> items, Guid? onlyBatch = null)
    {
        var taxIds = items.Select(i => i.TaxRateId).ToList();
        var taxRatesById = await ccx.TaxRates.AsNoTracking()
            .Where(t => taxIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id);
        var unitIds = items.Select(i => i.UnitId).ToList();
        var units = await ccx.Units.AsNoTracking()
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
                itemId = i.Id, batchId = b?.Id, itemCode = i.Code, barcode = i.Barcode,
                itemName = i.Name, unitCode = units.TryGetValue(i.UnitId, out var uc) ? uc : "",
                batchNumber = b?.BatchNumber ?? "",
                expiryDate = b != null && b.ExpiryDate.HasValue ? b.ExpiryDate.Value.ToString("yyyy-MM-dd") : null,
                productionDate = b != null && b.ProductionDate.HasValue ? b.ProductionDate.Value.ToString("yyyy-MM-dd") : null,
                expiryMonths = b?.ExpiryMonths,
                currentStock = FormatStockForClient(stock), unitFactor = Math.Round(UnitPriceCalculator.GetItemUnitFactor(i), 6), stock2 = 0m, basePrice = i.PurchasePrice,
                taxRateId = i.TaxRateId, taxRatePercent = t?.RatePercent ?? 0m,
                minimumSalePrice = i.MinimumSalePrice, lineQty = 0, lineUnitPrice = i.PurchasePrice,
                defaultExpiryMonths = i.DefaultExpiryMonths, batchMethod = batchMethodName(i.BatchMethod)
            };

            var totalStock = await cda.OnHandAsync(Company, Branch, i.Id);
            List<BririVex.Domain.Catalog.Batch> batches;
            // A requested batch is loaded by id alone, without checking its item or whether the
            // item tracks batches.
            if (onlyBatch is Guid ob)
                batches = await ccx.Batches.AsNoTracking().Where(b => b.Id == ob).ToListAsync();
            else if (i.TrackBatches)
                batches = await ccx.Batches.AsNoTracking().Where(b => b.ItemId == i.Id).ToListAsync();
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
                var bs = await cda.OnHandAsync(Company, Branch, i.Id, b.Id);
                // A requested batch is listed whatever its stock.
                if (bs <= 0 && onlyBatch == null) continue;
                selections.Add(Selection(b, bs));
            }
        }
        return selections;
    }
}
