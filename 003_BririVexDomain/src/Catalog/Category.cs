/*
 * Holds the item category (item group) master, which may nest under a parent category.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Catalog;

/// <summary>An item category; ParentId is null for a top-level category.</summary>
public class Category : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    public string? LocalName { get; set; }
    public Guid? ParentId { get; set; }
    public int SortOrder { get; set; }
}
