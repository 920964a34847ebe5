/*
 * Exposes the current request's company, branch and user ids, each optional.
 */
namespace BririVex.Infrastructure.Data;

/// <summary>
/// The current request's context: company, branch and user.
/// null = not set yet.
/// </summary>
public interface IRequestContext
{
    Guid? CompanyId { get; }
    Guid? BranchId { get; }
    Guid? UserId { get; }
}
