/*
 * Before each save, stock movements tracked by the context are turned into net quantity and
 * opening deltas per company, branch and item, and those deltas are added to the cached balances
 * in the same save. Added movements count their current values. Deleted movements reverse their
 * original values. Modified movements reverse the original values and then count the current ones,
 * so changing a movement's item or branch moves quantity from one balance to another. Soft-deleted
 * movements never count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BririVex.Domain.Inventory;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Updates the <see cref="StockBalance"/> cache automatically on every SaveChanges — in the same transaction.
/// Changes of several documents in one save are summed together; adding and soft-deleting the same movement cancel out.
/// </summary>
public sealed class StockBalanceInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Both the sync and async hooks run Apply before EF Core writes, so the balance changes are
    /// saved together with the movements; the interception result passes through unchanged.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(DbContextEventData e, InterceptionResult<int> r)
    {
        if (e.Context is BririVexDbContext db)
            Apply(db);
        return r;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData e, InterceptionResult<int> r, CancellationToken ct = default)
    {
        if (e.Context is BririVexDbContext db)
            Apply(db);
        return ValueTask.FromResult(r);
    }

    private static void Apply(BririVexDbContext db)
    {
        // Holds the net deltas for each key. For example, a movement edited from In 10 to In 7
        // adds -10 and then +7, which leaves -3.
        var delta = new Dictionary<Key, (decimal qty, decimal opening)>();

        foreach (var entry in db.ChangeTracker.Entries<StockMovement>())
        {
            var m = entry.Entity;
            var key = new Key(m.CompanyId, m.BranchId, m.ItemId);
            var qty = m.InQty - m.OutQty;
            var live = !m.IsDeleted; // soft-deleted = the movement no longer counts

            switch (entry.State)
            {
                case EntityState.Added:
                    // Only an Opening movement without a batch adds to OpeningQty. An Opening with
                    // In 5 and no batch adds 5 to both totals; with a batch, it adds 5 to Qty
                    // only.
                    if (live) Accumulate(key, qty, OpeningOf(m.Type, m.BatchId, qty), ref delta);
                    break;

                case EntityState.Deleted:
                    ApplyOriginal(entry, ref delta); // undo the effect of the original values
                    break;

                case EntityState.Modified:
                    ApplyOriginal(entry, ref delta); // undo the effect of the original values
                    if (live) Accumulate(key, qty, OpeningOf(m.Type, m.BatchId, qty), ref delta);
                    break;
            }
        }

        if (delta.Count == 0) return;

        var set = db.Set<StockBalance>();
        foreach (var (k, (q, o)) in delta)
        {
            // Find returns a balance this context already tracks, or otherwise queries the store.
            // A key with no balance row gets a new row that starts at the delta.
            var bal = set.Find(k.CompanyId, k.BranchId, k.ItemId);
            if (bal is null)
                set.Add(new StockBalance
                {
                    CompanyId = k.CompanyId, BranchId = k.BranchId, ItemId = k.ItemId,
                    Qty = q, OpeningQty = o,
                });
            else
            {
                bal.Qty += q;
                bal.OpeningQty += o;
            }
        }
    }

    private static void Accumulate(Key k, decimal q, decimal o,
        ref Dictionary<Key, (decimal qty, decimal opening)> d)
    {
        // Zero contributions are skipped so that they create no dictionary entry.
        if (q == 0m && o == 0m) return;
        var cur = d.GetValueOrDefault(k);
        d[k] = (cur.qty + q, cur.opening + o);
    }

    /// <summary>Opening balance = the first-period quantity per (branch, item): an Opening without a batch.</summary>
    internal static decimal OpeningOf(MovementType t, Guid? batch, decimal q)
        => t == MovementType.Opening && batch is null ? q : 0m;

    private static void ApplyOriginal(EntityEntry<StockMovement> en,
        ref Dictionary<Key, (decimal qty, decimal opening)> d)
    {
        var o = en.OriginalValues;
        if (o.GetValue<bool>(nameof(StockMovement.IsDeleted))) return; // already deleted before
        var oq = o.GetValue<decimal>(nameof(StockMovement.InQty)) - o.GetValue<decimal>(nameof(StockMovement.OutQty));
        Accumulate(
            new Key(o.GetValue<Guid>(nameof(StockMovement.CompanyId)),
                    o.GetValue<Guid>(nameof(StockMovement.BranchId)),
                    o.GetValue<Guid>(nameof(StockMovement.ItemId))),
            -oq,
            -OpeningOf(o.GetValue<MovementType>(nameof(StockMovement.Type)),
                       o.GetValue<Guid?>(nameof(StockMovement.BatchId)), oq), ref d);
    }

    /// <summary>
    /// Value equality means the dictionary groups entries by all three ids together.
    /// </summary>
    private readonly record struct Key(Guid CompanyId, Guid BranchId, Guid ItemId);
}
