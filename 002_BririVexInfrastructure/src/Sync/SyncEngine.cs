/*
 * Replays change records pushed from other sites into the local database and serves change-log
 * pages to sites that pull. ApplyAsync finds each target row by name-resolved type, ignoring query
 * filters. It then creates it, overwrites it when the incoming (version, node) pair wins, or logs
 * a conflict, and marks the change id as applied, all in one transaction. PullAsync reads the
 * change log after a sequence number, extends a full page to the end of its last batch, and drops
 * the caller's own rows while still advancing the sequence past them.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain;
using BririVex.Domain.Common;
using BririVex.Domain.Sync;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Sync;

public sealed class SyncEngine
{
    /// <summary>
    /// Maps a payload's type name to every concrete Entity type in the domain assembly plus
    /// Setting; two types sharing a simple name would make ToDictionary throw when the class is
    /// first used.
    /// </summary>
    static readonly Dictionary<string, Type> EntityTypes = typeof(Entity).Assembly.GetTypes()
        .Where(t => !t.IsAbstract && typeof(Entity).IsAssignableFrom(t)).Concat(new[] { typeof(Setting) })
        .ToDictionary(t => t.Name);

    /// <summary>
    /// Lets ApplyAsync call the generic FindIgnoringFilters with a type known only at run time,
    /// through MakeGenericMethod.
    /// </summary>
    static readonly MethodInfo FindMethod = typeof(SyncEngine).GetMethod(
        nameof(FindIgnoringFilters), BindingFlags.Static | BindingFlags.NonPublic)!;

    public static ChangeDto ToDto(ChangeLogEntry e)
        => new(e.ChangeId, e.BatchId, e.EntityType, e.EntityId, e.CompanyId, e.BranchId,
            e.Op, e.Payload, e.Version, e.OriginNodeId, e.Id);

    /// <summary>
    /// Replays remote changes. Safe to call again with the same batch: a change
    /// that has already been applied here is skipped, not applied twice.
    /// </summary>
    public async Task<PushResult> ApplyAsync(BririVexDbContext db, IEnumerable<ChangeDto> changes,
        bool relog, CancellationToken ct = default)
    {
        var applied = 0; var skipped = 0; var conflicts = 0;
        // Materialised once so the id lookup and the loop both read the same sequence.
        var ordered = changes.ToList();
        // Also tells us what arrived more than once, so we skip it below without
        // reading it back.
        var done  = await db.AppliedChanges.Where(a => ordered.Select(c => c.ChangeId).Contains(a.ChangeId))
            .Select(a => a.ChangeId).ToListAsync(ct);
        var already = done.ToHashSet();

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.ApplyingRemoteChanges = true;
        db.RelogRemoteChanges = relog;
        try
        {
            foreach (var c in ordered)
            {
                if (already.Contains(c.ChangeId)) { skipped++; continue; }
                // An unknown type is counted as skipped and jumps past the AppliedChange record,
                // so it is not marked as applied and is considered again on a later push.
                if (!EntityTypes.TryGetValue(c.EntityType, out var type)) { skipped++; continue; }

                using var doc = System.Text.Json.JsonDocument.Parse(c.Payload);
                // This one went through a filter in every query in the program —
                // its branch being switched off was the same as it not existing.
                // A change arriving from head office about it must reach it whether
                // or not the branch is switched on.
                var existing = await (Task<Entity?>)FindMethod.MakeGenericMethod(type)
                    .Invoke(null, new object[] { db, c.EntityId, ct })!;

                // A missing row is created with the incoming id and filled from the payload.
                if (existing is null)
                {
                    var e = (Entity)Activator.CreateInstance(type)!;
                    e.Id = c.EntityId;
                    EntitySnapshot.Apply(db.Add(e), doc.RootElement);
                    applied++;
                }
                else if (Wins(c.Version, c.OriginNodeId, existing.Version, existing.OriginNodeId))
                {
                    EntitySnapshot.Apply(db.Entry(existing), doc.RootElement);
                    applied++;
                }
                else
                {
                    // We have a newer version. Keep ours, but say so.
                    db.SyncConflicts.Add(new SyncConflict
                    {
                        ChangeId = c.ChangeId, EntityType = c.EntityType, EntityId = c.EntityId,
                        IncomingPayload = c.Payload, IncomingVersion = c.Version,
                        ExistingVersion = existing.Version, Resolution = "existing-kept (newer version)",
                        AtUtc = DateTime.UtcNow
                    });
                    conflicts++;
                }

                // Reached for created, overwritten and conflicting changes alike, so none of them
                // is reconsidered next time.
                db.AppliedChanges.Add(new AppliedChange { ChangeId = c.ChangeId, AppliedAtUtc = DateTime.UtcNow });
            }

            // One save and one commit for the whole batch; if anything throws before the commit,
            // disposing the transaction rolls it back and no change is marked applied.
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally
        {
            // The two context flags hold only for the duration of the replay and are cleared even
            // on failure, since the context outlives this call.
            db.ApplyingRemoteChanges = false;
            db.RelogRemoteChanges = false;
        }

        return new PushResult(applied, skipped, conflicts);
    }

    // Last writer wins, decided deterministically by (version, originNodeId) so
    // two sites always agree on the same winner.
    internal static bool Wins(long incomingVersion, Guid incomingNode, long existingVersion, Guid? existingNode)
    {
        // Version decides first. For example, incoming 7 over existing 6 wins, and incoming 5
        // under existing 6 loses.
        if (incomingVersion > existingVersion) return true;
        if (incomingVersion < existingVersion) return false;
        // On a version tie the larger node Guid wins; a missing existing node counts as
        // Guid.Empty, which any non-empty incoming node beats.
        return incomingNode.CompareTo(existingNode ?? Guid.Empty) > 0;
    }

    static async Task<Entity?> FindIgnoringFilters<T>(BririVexDbContext db, Guid id, CancellationToken ct) where T : Entity
    {
        // The change tracker is checked first because a row added earlier in this same batch is
        // not saved yet, and a database query would not see it.
        var t = db.ChangeTracker.Entries<T>().FirstOrDefault(e => e.Entity.Id == id)?.Entity;
        if (t is not null) return t;
        return await db.Set<T>().IgnoreQueryFilters().FirstOrDefaultAsync(e => e.Id == id, ct);
    }

    /// <summary>
    /// Everything written here after <paramref name="sinceSeq"/>, capped at
    /// <paramref name="max"/>. Nothing this node sent is echoed back to it —
    /// that is what stops two sites going in circles forever.
    /// </summary>
    public async Task<PullResult> PullAsync(BririVexDbContext db, Guid companyId, Guid callerNodeId,
        long sinceSeq, int max = 500, CancellationToken ct = default)
    {
        var q = db.ChangeLog.AsNoTracking()
            .Where(e => e.Id > sinceSeq && (e.CompanyId == companyId || e.CompanyId == null));

        // A change and the rest of the same batch arrive together, or not at all.
        // The page is a count of rows, topped up so that a batch is never split.
        var page = await q.OrderBy(e => e.Id).Take(max + 1).ToListAsync(ct);
        // One row beyond max is read only to learn whether more exists. With max 500, a 501st row
        // sets hasMore, and that extra row is dropped.
        var hasMore = page.Count > max;
        if (hasMore)
        {
            // The page may end in the middle of a batch: read that batch to the end
            // so it goes out whole.
            page.RemoveAt(page.Count - 1);
            var lastBatch = page[^1].BatchId;
            var lastId = page[^1].Id;
            // The rest of the last row's batch is appended. For example, if row 1200 in batch B
            // ends the page, every later row of B follows it, so the page can exceed max.
            var more = await q.Where(e => e.Id > lastId && e.BatchId == lastBatch)
                .OrderBy(e => e.Id).ToListAsync(ct);
            page.AddRange(more);
        }
        // Taken before echo filtering, so the caller's cursor moves past its own rows even when
        // they are not returned; an empty page leaves the cursor at sinceSeq.
        var lastSeq = page.Count == 0 ? sinceSeq : page[^1].Id;

        return new PullResult(page.Where(e => e.OriginNodeId != callerNodeId).Select(ToDto).ToList(),
            lastSeq, hasMore);
    }
}
