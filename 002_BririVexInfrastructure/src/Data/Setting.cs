/*
 * Holds one key/value setting for a company, optionally narrowed to a branch, a workstation node,
 * or both; Key and Value start empty.
 */
using BririVex.Domain.Common;

namespace BririVex.Infrastructure.Data;

// Per-company key/value application config.
//
// Scope: CompanyId, and optionally BranchId and/or NodeId.
public class Setting : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid? BranchId { get; set; }

    /// <summary>
    /// The workstation the setting is for.
    /// </summary>
    public Guid? NodeId { get; set; }

    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}
