/*
 * Record change kinds with explicit numbers, so reordering members keeps values fixed.
 */
namespace BririVex.Domain.Sync;

public enum ChangeOp
{
    Upsert = 0,
    Delete = 1
}
