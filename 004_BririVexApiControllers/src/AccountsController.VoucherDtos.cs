/*
 * Declares the request shapes for ledger receipts and payments and head-wise expenses (the
 * against-bill settlement shape is in AccountsController.Records). It also holds a
 * permission helper: the helper looks up the role permission for a module in the check's
 * permission map and passes it, with the check's action, to PermissionAttribute.Allowed.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BririVex.Api.Security;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

public sealed partial class AccountsController : ControllerBase
{
  /// <summary>A ledger voucher — a receipt into or a payment out of a ledger head.</summary>
  public sealed record LedgerVoucherDto(DateOnly Date, bool IsReceipt, Guid LedgerId, decimal Amount, string PayMode, Guid? AccountId, string? InstrumentNo, DateOnly? InstrumentDate, string? Reference, string? Narration, string? Remarks);

  /// <summary>A standalone Head-wise Expenses entry.</summary>
  public sealed record ExpenseDto(DateOnly Date, Guid LedgerId, Guid? CategoryId, decimal Amount, decimal GstPercent, bool InterState, string PayMode, Guid? AccountId, string? InstrumentNo, DateOnly? InstrumentDate, string? Reference, string? Narration, string? Remarks);

  /// <summary>The role's permission map by screen, and the action HasPermission tests in it.</summary>
  private readonly record struct PermissionCheck(IReadOnlyDictionary<string, RolePermission> perms, PermissionAction action);

  private static bool HasPermission(string module, ref PermissionCheck check)
  {
    // A module with no entry in the map is denied outright, so a missing entry means no access
    // rather than a default allowance.
    if (!check.perms.TryGetValue(module, out RolePermission? roleperm)) return false;
    else
    {
      // The verdict depends on both the role permission and check.action, so one module can be
      // allowed for one action and denied for another.
      return PermissionAttribute.Allowed(roleperm, check.action);
    }
  }
}
