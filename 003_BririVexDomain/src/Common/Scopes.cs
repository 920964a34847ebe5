/*
 * Holds the marker interfaces that say which company or branch a row belongs to. The DbContext
 * filters ICompanyScoped rows by the caller's company, and sync copies both ids onto each change.
 * IPostedDocument marks a numbered business document (a sales or purchase bill).
 */
namespace BririVex.Domain.Common;

/// <summary>A row owned by one company (tenant).</summary>
public interface ICompanyScoped
{
    Guid CompanyId { get; }
}

/// <summary>A row owned by one branch of a company.</summary>
public interface IBranchScoped
{
    Guid BranchId { get; }
}

/// <summary>Marks a numbered business document that is posted to stock and the books.</summary>
public interface IPostedDocument
{
}
