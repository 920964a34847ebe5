/*
 * Holds one component row of a production recipe: a finished item needs Qty of a component item to
 * make OutputQty of itself. A recipe is all rows with the same FinishedItemId.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>One (finished item, component) row of a bill of materials.</summary>
public class BillOfMaterial : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid FinishedItemId { get; set; }
    public Guid ComponentItemId { get; set; }
    public decimal Qty { get; set; }
    public Guid? UnitId { get; set; }

    /// <summary>The quantity of the finished item one run of the recipe yields (the same on every row).</summary>
    public decimal OutputQty { get; set; }
}
