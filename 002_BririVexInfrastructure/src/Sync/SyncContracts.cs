/*
 * Records passed between hubs: a node pushes its changes with its NodeId and gets back outcome
 * counts, then pulls changes from a sequence cursor and pulls again while HasMore stays true.
 */
namespace BririVex.Infrastructure.Sync;

// What travels between hubs. Mirrors Domain.Sync.ChangeLogEntry, but decoupled
// so that the protocol doesn't depend on the entity's internal layout.
public sealed record ChangeDto(
    Guid ChangeId,
    Guid BatchId,
    string EntityType,
    Guid EntityId,
    Guid? CompanyId,
    Guid? BranchId,
    // The server writes enums by name, so a counter reads the op by name too.
    [property: System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
    BririVex.Domain.Sync.ChangeOp Op,
    string Payload,
    long Version,
    Guid OriginNodeId,
    long Seq);

/// <summary>
/// Each change also carries its own OriginNodeId.
/// </summary>
public sealed record PushRequest(Guid NodeId, IReadOnlyList<ChangeDto> Changes);
public sealed record PushResult(int Applied, int Skipped, int Conflicts);

/// <summary>
/// LastSeq is the cursor for the next pull.
/// </summary>
public sealed record PullResult(
    IReadOnlyList<ChangeDto> Changes,
    long LastSeq,
    // true if the server cut the page at max and there are still more changes to
    // send. The client can pull again with the new cursor.
    bool HasMore);
