/*
 * Defines the records that move writes between branch and central databases. Each committed write
 * becomes a ChangeLogEntry grouped by BatchId. A receiving node checks AppliedChange so it applies
 * each change only once. A change that loses the version comparison is kept as a SyncConflict
 * rather than dropped. SyncState holds, per peer, the last central sequence applied, so a pull
 * resumes from ServerSeq instead of starting over.
 */
using BririVex.Domain.Common;
using BririVex.Domain.Security;

namespace BririVex.Domain.Sync;

/// <summary>One committed write. The unit of sync and the source of audit history.</summary>
public class ChangeLogEntry
{
    /// <summary>Local identity of this log row.</summary>
    public long Id { get; set; }

    /// <summary>The change's own Guid. Idempotency key: a change is applied only once per node.</summary>
    public Guid ChangeId { get; set; }

    /// <summary>
    /// Client-generated id of the business operation this change belongs to (e.g. one sale). A
    /// sync batch is atomic: either every change of a batch lands, or none does. This is what
    /// keeps an offline sale's invoice, stock moves and ledger entries together.
    /// </summary>
    public Guid BatchId { get; set; }

    /// <summary>
    /// EntityType and EntityId together name the row this change touches; SyncConflict copies the
    /// same pair.
    /// </summary>
    public string EntityType { get; set; } = "";
    public Guid EntityId { get; set; }

    /// <summary>
    /// Owning tenant, kept beside the payload so the pull side can filter by company without
    /// parsing payloads. Null for shared/global rows (plans, users).
    /// </summary>
    public Guid? CompanyId { get; set; }
    /// <summary>
    /// Nullable like CompanyId, for rows not owned by a single branch.
    /// </summary>
    public Guid? BranchId { get; set; }

    /// <summary>
    /// A delete still carries a full Payload, because the row travels soft-deleted.
    /// </summary>
    public ChangeOp Op { get; set; }

    /// <summary>
    /// The entity's version AFTER this change. Conflict resolution compares these: the higher
    /// wins.
    /// </summary>
    public long Version { get; set; }

    /// <summary>The node that authored the change (tie-breaker inside one version number).</summary>
    public Guid OriginNodeId { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    /// <summary>The full row as JSON. For deletes this is the tombstone (the row, soft-deleted).</summary>
    public string Payload { get; set; } = "";

    /// <summary>
    /// The central node's monotonically-increasing sequence number for this change. Only set on
    /// the rows that travelled to (or through) the central node. Pull results carry a Seq range so
    /// a client can resume incrementally.
    /// </summary>
    public long? ServerSeq { get; set; }
}

/// <summary>
/// Per (this node ⇄ a peer node) state tracking how far each side has synced. Stored alongside the
/// operational data on every database (central and branch alike).
/// </summary>
public class SyncState
{
    /// <summary>
    /// A fresh row starts with LastPulledServerSeq at 0, so its first pull asks for every change
    /// after sequence 0.
    /// </summary>
    public int Id { get; set; }

    /// <summary>The peer node this row refers to; equals this node's <c>NodeIdentity.NodeId</c> for the central row.</summary>
    public Guid NodeId { get; set; }

    /// <summary>
    /// The highest central sequence number this node has APPLIED locally. On the client this is
    /// the cursor passed as <c>since</c> to <c>api/sync/pull</c>; the server uses it to detect gaps.
    /// </summary>
    public long LastPulledServerSeq { get; set; }

    /// <summary>
    /// Both times are null on a fresh row until that direction has run.
    /// </summary>
    public DateTime? LastPushUtc { get; set; }
    public DateTime? LastPullUtc { get; set; }

    /// <summary>A diagnostic — null when last sync succeeded.</summary>
    public string? LastError { get; set; }
}

/// <summary>Idempotency record: this node has already applied this change id once.</summary>
public class AppliedChange
{
    /// <summary>
    /// Holds only the change id and a time; finding an incoming ChangeLogEntry.ChangeId here tells
    /// the node it has met that change before.
    /// </summary>
    public Guid ChangeId { get; set; }
    public DateTime AppliedAtUtc { get; set; }
}

/// <summary>
/// <para>
/// A conflict that arrived AFTER a newer version had already won the row. Recorded — not silently
/// dropped and not silently overwriting — so the user can see what happened.
/// </para>
/// <para>
/// The winner is decided by <b>version alone</b> (highest wins; see <see cref="ChangeLogEntry.Version"/>).
/// The node id is only a tie-break when two changes carry the SAME version.
/// </para>
/// </summary>
public class SyncConflict
{
    public long Id { get; set; }
    /// <summary>
    /// Example: a row already at version 8 receives a change at version 7; version 8 keeps the row,
    /// and the version-7 change lands here with IncomingVersion 7 and ExistingVersion 8.
    /// </summary>
    public Guid ChangeId { get; set; }
    public string EntityType { get; set; } = "";
    public Guid EntityId { get; set; }
    public long IncomingVersion { get; set; }
    public long ExistingVersion { get; set; }
    /// <summary>
    /// The losing change's full JSON row, kept so the data that did not win can still be inspected.
    /// </summary>
    public string IncomingPayload { get; set; } = "";
    public DateTime AtUtc { get; set; }
    public string Resolution { get; set; } = "";
}
