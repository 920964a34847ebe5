/*
 * Decides per request whether the caller's role may perform one action on one screen, answering
 * 401 when unauthenticated and 403 when the right is absent. The filter reads the role claim, gets
 * that role's screen-to-rights map from PermissionCache and tests the requested action with
 * Allowed. The map is loaded from the database once per role and reused until it expires or
 * Invalidate removes it.
 */
namespace BririVex.Api.Security;

using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

// ============================================================
// GRANULAR PERMISSIONS.
//   The role is a GUID claim; permissions are resolved
//   ROLE -> RolePermission per screen. Attach [Permission(screen, action)] to an endpoint.
//   Permissions are cached per role for 2 minutes; call Invalidate() after editing them.
// ============================================================
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public sealed class PermissionAttribute : Attribute, IAsyncAuthorizationFilter
{
    public PermissionAttribute(string screen, PermissionAction action)
    { Screen = screen; Action = action; }

    public string Screen { get; }
    public PermissionAction Action { get; }

    /// <summary>
    /// Leaving context.Result null lets the request continue; each [Permission] instance on an
    /// endpoint runs this check for its own screen and action.
    /// </summary>
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated != true)
        { context.Result = new UnauthorizedResult(); return; }

        var sp = context.HttpContext.RequestServices;
        // A missing or non-GUID role claim yields an empty map, so an authenticated caller is then
        // refused every screen.
        var map = await PermissionCache.GetAsync(sp, user.FindFirstValue("role"));

        // Screen lookup uses the dictionary's default, case-sensitive comparer, so the attribute's
        // screen must match the stored text exactly.
        if (!map.TryGetValue(Screen, out var p) || !Allowed(p, Action))
            context.Result = new ObjectResult(new { error = $"You do not have '{Action}' rights on '{Screen}'." })
            { StatusCode = 403 };
    }

    /// <summary>
    /// Any action value outside the seven listed falls to false and is denied.
    /// </summary>
    public static bool Allowed(RolePermission p, PermissionAction a) => a switch
    {
        PermissionAction.View    => p.View,
        PermissionAction.Create  => p.Create,
        PermissionAction.Edit    => p.Edit,
        PermissionAction.Delete  => p.Delete,
        PermissionAction.Print   => p.Print,
        PermissionAction.Export  => p.Export,
        PermissionAction.Approve => p.Approve,
        _ => false,
    };
}

// Role permission map, cached 2 min. The cache is keyed per role, so a change only affects that role.
public static class PermissionCache
{
    public static async Task<IReadOnlyDictionary<string, RolePermission>> GetAsync(IServiceProvider sp, string? roleId)
    {
        if (!Guid.TryParse(roleId, out var rid)) return new Dictionary<string, RolePermission>();
        var cache = sp.GetRequiredService<IMemoryCache>();
        // Invalidate builds the same key from the Guid's default formatting, so removal hits this
        // entry.
        return (await cache.GetOrCreateAsync<IReadOnlyDictionary<string, RolePermission>>($"perm:{rid}", async e =>
        {
            e.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2);
            var db = sp.GetRequiredService<BririVexDbContext>();
            // A role with no rows caches an empty map for two minutes, and two rows with the same
            // Screen make ToDictionaryAsync throw.
            return await db.RolePermissions.AsNoTracking()
                .Where(p => p.RoleId == rid)
                .ToDictionaryAsync(p => p.Screen);
        }))!;
    }

    /// <summary>Call after a role's permissions change, so the next request reads fresh values.</summary>
    public static void Invalidate(IServiceProvider sp, Guid roleId)
        => sp.GetRequiredService<IMemoryCache>().Remove($"perm:{roleId}");
}
