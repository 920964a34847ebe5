/*
 * Before each save of a BririVexDbContext, both the sync and async save paths stamp every tracked
 * Entity, turn deletions into soft deletes, and queue one ChangeLogEntry per entity into the same
 * save. Local edits get fresh audit fields, a new clock version and this node's id. While remote
 * changes are being applied, incoming versions only advance the clock, and rows are logged only
 * when relogging is on. Every row from one save shares a batch id, which the sync client uses to
 * keep a save together when pushing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using BririVex.Domain.Common;
using BririVex.Domain.Sync;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Sync;

/// <summary>
/// On every save: stamps audit + version + node origin, soft-deletes removals,
/// and writes change-log rows. While applying remote changes it keeps the
/// origin's stamps and only logs the rows when relogging is requested.
/// </summary>
public sealed class SyncChangeInterceptor : SaveChangesInterceptor
{
    /// <summary>
    /// Next issues versions for local edits, and Observe is fed the versions of applied remote
    /// rows.
    /// </summary>
    private readonly HybridLogicalClock _clock;
    private readonly NodeIdentity _node;

    public SyncChangeInterceptor(HybridLogicalClock clock, NodeIdentity node)
    {
        _clock = clock;
        _node = node;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData e, InterceptionResult<int> r)
    {
        // Process runs before the result is handed back, so the log rows it adds commit in the
        // same save as the entities.
        Process(e.Context);
        return r;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData e, InterceptionResult<int> r, CancellationToken ct = default)
    {
        Process(e.Context);
        return ValueTask.FromResult(r);
    }

    private void Process(DbContext? context)
    {
        // Only BririVexDbContext carries the request user and the remote-apply flags, so any other
        // context is left untouched.
        if (context is not BririVexDbContext db) return;

        var now = DateTime.UtcNow;
        var userId = db.RequestContext.UserId;
        var entries = new List<ChangeLogEntry>();
        var batchId = Ids.New();   // one batch per save → one atomic push unit

        // ToList takes a copy, so the state changes made inside the loop do not disturb the
        // enumeration; Detached entries are always skipped.
        foreach (var entry in db.ChangeTracker.Entries<Entity>().ToList())
        {
            if (entry.State is EntityState.Detached or EntityState.Unchanged)
            {
                // Owned-type values are part of the parent snapshot: an unchanged
                // parent whose owned values changed is re-versioned as an update.
                if (entry.State != EntityState.Unchanged || !OwnedChanged(entry))
                    continue;

                entry.State = EntityState.Modified;
            }

            if (entry.State == EntityState.Deleted)
            {
                // Hard delete → soft delete flowing through sync as an update.
                entry.State = EntityState.Modified;
                // The log op is chosen from IsDeleted, so a removed row is stored as an update but
                // logged as a Delete.
                entry.Entity.IsDeleted = true;
            }

            if (db.ApplyingRemoteChanges)
            {
                // Preserve the origin's version + authorship verbatim.
                _clock.Observe(entry.Entity.Version);
                // Without relogging, remote rows are saved but produce no log rows, so this node
                // does not push them back.
                if (!db.RelogRemoteChanges) continue;
            }
            else
            {
                if (entry.State == EntityState.Added)
                {
                    entry.Entity.CreatedAtUtc = now;
                    // ??= keeps a CreatedBy that the caller already set, while CreatedAtUtc is
                    // always overwritten.
                    entry.Entity.CreatedBy ??= userId;
                }
                entry.Entity.UpdatedAtUtc = now;
                entry.Entity.UpdatedBy = userId;
                entry.Entity.Version = _clock.Next();
                // A local edit takes over origin even for a row first created on another node.
                entry.Entity.OriginNodeId = _node.NodeId;
            }

            // Payload is the full current snapshot rather than a diff, and OriginNodeId falls back
            // to this node when a remote row arrives without one.
            entries.Add(new ChangeLogEntry
            {
                ChangeId = Ids.New(),
                BatchId = batchId,
                EntityType = entry.Metadata.ClrType.Name,
                EntityId = entry.Entity.Id,
                CompanyId = (entry.Entity as ICompanyScoped)?.CompanyId,
                BranchId = (entry.Entity as IBranchScoped)?.BranchId,
                Op = entry.Entity.IsDeleted ? ChangeOp.Delete : ChangeOp.Upsert,
                Payload = EntitySnapshot.Serialize(entry),
                Version = entry.Entity.Version,
                OriginNodeId = entry.Entity.OriginNodeId ?? _node.NodeId,
                CreatedAtUtc = now
            });
        }

        if (entries.Count > 0)
            db.ChangeLog.AddRange(entries);
    }

    /// <summary>
    /// True when any reference leads to a tracked owned entity that is Modified or Added; owned
    /// collections are not examined.
    /// </summary>
    private static bool OwnedChanged(EntityEntry entry) =>
        entry.References.Any(r => r.TargetEntry is { } t
            && t.Metadata.IsOwned()
            && t.State is EntityState.Modified or EntityState.Added);
}
