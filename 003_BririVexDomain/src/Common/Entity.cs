/*
 * Holds the base class of every stored row. Ids are assigned by the application, so a new row has
 * its Guid before it is saved and child rows can point at it at once. The stamps, IsDeleted and
 * Version are kept up to date by the save pipeline (sync change capture), not by the entity.
 */
namespace BririVex.Domain.Common;

/// <summary>
/// Base of every stored row: an application-assigned id, a soft-delete flag and the audit and
/// sync stamps.
/// </summary>
public abstract class Entity
{
    /// <summary>A fresh Guid when the object is built; settable so a client id or a synced id can be kept.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Soft delete: a deleted row stays in the table (and travels to other nodes) with this set.</summary>
    public bool IsDeleted { get; set; }

    public DateTime CreatedAtUtc { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
    public Guid? CreatedBy { get; set; }
    public Guid? UpdatedBy { get; set; }

    /// <summary>The node that wrote the current version; null until the row is first saved.</summary>
    public Guid? OriginNodeId { get; set; }

    /// <summary>The row's version (hybrid logical clock); the higher version wins in sync.</summary>
    public long Version { get; set; }
}
