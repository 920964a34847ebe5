/*
 * Defines the per-terminal record for one machine in a branch, scoped to both company and branch.
 * It stores how the machine identifies itself, which printers, scale port and cash-drawer mode it
 * uses, when it was last seen, and the hash of its sync key.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Organization;

/// <summary>Per-machine settings for a terminal.</summary>
public class Node : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public NodeKind Kind { get; set; }

    /// <summary>Free-form fingerprint (e.g. machine-GUID + hostname) so the same physical machine claims its node.</summary>
    public string? MachineFingerprint { get; set; }

    public string Code { get; set; } = "";          // "NODE-001"
    public string Name { get; set; } = "";          // "Front Counter"

    public string? ReceiptPrinter { get; set; }     // printer name (windows queue) for 80 mm roll
    public string? LabelPrinter { get; set; }       // printer name for 40×30 / 50×25 / 60×40 labels
    public string? WeighingScalePort { get; set; }  // COM port string, e.g. "COM3"
    public string? CashDrawerMode { get; set; }     // "printer" or "com" (rare)

    /// <summary>
    /// Null for a node with no recorded contact.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>
    /// Hash of the per-node sync key. Only the hash is stored here, never the raw key.
    /// Null until the node has been onboarded and a key issued.
    /// </summary>
    public string? SyncKeyHash { get; set; }
}
