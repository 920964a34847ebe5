/*
 * Holds the unit of measure master: a short code, a name, the GST unit quantity code (UQC) and
 * how many decimals a quantity in this unit may carry.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>A unit of measure, e.g. KG with UQC "KGS" and three decimal places.</summary>
public class Unit : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Uqc { get; set; }
    public int DecimalPlaces { get; set; }
}
