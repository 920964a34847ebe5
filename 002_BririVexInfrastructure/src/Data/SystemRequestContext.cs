/*
 * Request context with init-only company, branch and user ids, each left null unless set at
 * construction.
 */
using BririVex.Domain.Security;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Administrative context: access to all companies and branches (maintenance tasks,
/// tests). Only use where that is intended.
/// </summary>
public sealed class SystemRequestContext : IRequestContext
{
    public Guid? CompanyId { get; init; }
    public Guid? BranchId { get; init; }
    public Guid? UserId { get; init; }
}
