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
/// إعادة بناء كاش الرصيد من الحركات (مصدر الحقيقة). يُستدعى عند الإقلاع إن كان
/// الكاش فارغاً مع وجود حركات (مثلاً بعد ترقية قاعدة قديمة).
/// </summary>
public static class StockBalanceRebuilder
{
    public static async Task<int> RebuildAsync(BririVexDbContext db, CancellationToken ct = default)
    {
        // تُجلب الأعمدة اللازمة فقط ثم يُجمع في الذاكرة.
        // الافتتاحي (رصيد أول مدة) يُخزَّن في الحقل (OpeningQty) لحساب الفارق لاحقاً.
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

    /// <summary>إعادة بناء عند الحاجة: الكاش فارغ مع وجود حركات. (آمن للتشغيل كل إقلاع)</summary>
    public static async Task EnsureAsync(BririVexDbContext db, CancellationToken ct = default)
    {
        if (await db.Set<StockBalance>().AnyAsync(ct)) return;

        var anyMovements = await db.StockMovements.IgnoreQueryFilters().AnyAsync(ct);
        if (!anyMovements) return;

        await RebuildAsync(db, ct);
    }
}
