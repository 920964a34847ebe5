/*
 * Holds a barcode-label template: its size, how many labels sit across the roll, and the printer
 * body with {TOKEN} placeholders that the label renderer fills in.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>A label template; one template per company is the default.</summary>
public class LabelTemplate : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public LabelLanguage Language { get; set; }
    public decimal WidthMm { get; set; }
    public decimal HeightMm { get; set; }
    public int Columns { get; set; }
    public string Body { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>The language a label prints the item name in.</summary>
public enum LabelLanguage
{
    English,
    Local
}
