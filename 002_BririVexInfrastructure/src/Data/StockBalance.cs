/*
 * Stores one item's current and opening quantity at one branch, as decimals so fractional amounts
 * fit.
 */
namespace BririVex.Infrastructure.Data;

/// <summary>
/// On-hand balance per (company, branch, item).
/// </summary>
public class StockBalance
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public Guid ItemId { get; set; }
    public decimal Qty { get; set; }
    public decimal OpeningQty { get; set; }
}
