/*
 * Every cached balance is recomputed from the non-deleted movements, and the existing cache is
 * replaced wholesale. The rebuild uses the same net-quantity rule and the same batchless-Opening
 * rule as the interceptor. EnsureAsync runs the rebuild only when the cache is empty and movements
 * exist.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Inventory;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Rebuilds the balance cache from the movements (the source of truth). Called at startup when
/// the cache is empty while movements exist (e.g. after upgrading an old database).
/// </summary>
public static class StockBalanceRebuilder
{
    public static async Task<int> RebuildAsync(BririVexDbContext db, CancellationToken ct = default)
    {
        // Only the needed columns are fetched, then summed in memory.
        // The opening (first-period balance) is stored in OpeningQty, to work out the difference later.
        var movements = await db.StockMovements.AsNoTracking().IgnoreQueryFilters()
            .Where(m => !m.IsDeleted)
            .Select(m => new
            {
                m.CompanyId, m.BranchId, m.ItemId,
                m.Type, m.BatchId,
                m.InQty, m.OutQty,
            })
            .ToListAsync(ct);

        var rows = movements
            .GroupBy(m => (m.CompanyId, m.BranchId, m.ItemId))
            .Select(g => new StockBalance
            {
                CompanyId = g.Key.CompanyId,
                BranchId = g.Key.BranchId,
                ItemId = g.Key.ItemId,
                Qty = g.Sum(x => x.InQty - x.OutQty),
                OpeningQty = g.Where(x => x.Type == MovementType.Opening && x.BatchId == null)
                    .Sum(x => x.InQty - x.OutQty),
            }).ToList();

        // ExecuteDeleteAsync deletes directly in the database without tracking. SaveChanges then
        // inserts the new rows, and the interceptor finds no movements tracked by this query.
        await db.Set<StockBalance>().ExecuteDeleteAsync(ct);
        db.Set<StockBalance>().AddRange(rows);
        await db.SaveChangesAsync(ct);
        // Clearing the tracker detaches the inserted balances, so later work on this context
        // reloads them.
        db.ChangeTracker.Clear();
        return rows.Count;
    }

    /// <summary>Rebuilds when needed: the cache is empty while movements exist. (Safe to run at every startup.)</summary>
    public static async Task EnsureAsync(BririVexDbContext db, CancellationToken ct = default)
    {
        if (await db.Set<StockBalance>().AnyAsync(ct)) return;

        var anyMovements = await db.StockMovements.IgnoreQueryFilters().AnyAsync(ct);
        if (!anyMovements) return;

        await RebuildAsync(db, ct);
    }
}
