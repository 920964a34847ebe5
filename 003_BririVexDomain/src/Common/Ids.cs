/*
 * Holds the one place new ids are made for rows, batches and changes that are not entities.
 */
namespace BririVex.Domain.Common;

/// <summary>New ids for batches, changes and rows built outside an entity constructor.</summary>
public static class Ids
{
    public static Guid New() => Guid.NewGuid();
}
