/*
 * Immutable records carrying a re-check job's outcome and per-item value changes.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>
/// Record equality compares Changes by list reference, not contents.
/// </summary>
public sealed record RepostResult(
    string Task, int Checked, int Changed, bool Applied, List<RepostChange> Changes);
public sealed record RepostChange(Guid Id, string Name, decimal Old, decimal New);
