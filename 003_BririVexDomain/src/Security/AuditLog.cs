/*
 * An append-only record of actions, naming who did it (UserId, NodeId), where (CompanyId,
 * BranchId), when, and which entity. Every field except Id, CompanyId, AtUtc and Action may be
 * null.
 */
namespace BririVex.Domain.Security;

/// <summary>
/// Who changed what, and when (legacy parity). Rows
/// are append-only and the table is intentionally NOT a <see cref="Common.Entity"/>, so an audit
/// write never itself bumps a version or enters the sync tracking.
/// </summary>
public class AuditLog
{
    public long Id { get; set; }
    public Guid CompanyId { get; set; }
    public Guid? BranchId { get; set; }
    public Guid? UserId { get; set; }
    public Guid? NodeId { get; set; }
    public DateTime AtUtc { get; set; }

    /// <summary>Add, Edit, Delete, EditBill, DeleteBill…</summary>
    public string Action { get; set; } = "";

    public string? Entity { get; set; }
    public Guid? EntityId { get; set; }
    public string? Detail { get; set; }
}
