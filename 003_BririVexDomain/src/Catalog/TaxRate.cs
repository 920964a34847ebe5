/*
 * Holds the GST rate master an item points at: the GST percent (split into CGST and SGST, or
 * charged as IGST, when a bill is built), the cess percent and the exempt / nil-rated flags.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>A GST rate, e.g. "GST 18%". Exempt and nil-rated rates both carry 0%.</summary>
public class TaxRate : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public decimal GstPercent { get; set; }
    public decimal CessPercent { get; set; }
    public bool IsExempt { get; set; }
    public bool IsNilRated { get; set; }
}
