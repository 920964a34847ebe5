/*
 * Holds the generic reference lists (brand, size, colour, style, area, department, designation,
 * salary type, voucher category …): one row per entry, grouped by Group.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>One entry of a reference list, e.g. Group "brand", Name "Aashirvaad".</summary>
public class Lookup : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Group { get; set; } = "";
    public string? Code { get; set; }
    public string Name { get; set; } = "";
    public string? LocalName { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
