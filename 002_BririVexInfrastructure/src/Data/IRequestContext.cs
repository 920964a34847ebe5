/*
 * Exposes the current request's company, branch and user ids, each optional.
 */
namespace BririVex.Infrastructure.Data;

/// <summary>
/// سياق الطلب الحالي: الشركة والفرع والمستخدم.
/// null = لم يُضبط بعد.
/// </summary>
public interface IRequestContext
{
    Guid? CompanyId { get; }
    Guid? BranchId { get; }
    Guid? UserId { get; }
}
