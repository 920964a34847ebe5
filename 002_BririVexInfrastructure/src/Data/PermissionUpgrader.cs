/*
 * Adds the missing permission rows for every non-deleted role at startup, copying each new
 * screen's flags from the role's row for that screen's GrantLike key. Roles and existing rows are
 * read once, new rows are queued per role in the context, and one save commits them all, so a run
 * that finds nothing to add writes nothing.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Security;

namespace BririVex.Infrastructure.Data;

/// <summary>
/// Keeps role permissions synchronised with the module catalogue.
/// On every startup each role gains grants for any screen key that did not
/// exist when it was seeded. Connected servers therefore pick up new modules
/// automatically after an update, with no manual setup screen.
///
/// The new rows grant exactly what the owning screen's grant-like row has,
/// so an Administrator gets full new-module access and leaner roles mirror
/// their related screen. Administrator is always fully granted as a safety
/// net. Idempotent — only missing (role, screen) pairs are added; existing
/// rows are never modified.
/// </summary>
public static class PermissionUpgrader
{
    public static async Task EnsureAsync(BririVexDbContext db, CancellationToken ct = default)
    {
        var roles = await db.Roles.IgnoreQueryFilters().Where(r => !r.IsDeleted)
            .Select(r => new { r.Id, r.Name, r.IsSystem }).ToListAsync(ct);
        if (roles.Count == 0) return;

        var existing = await db.RolePermissions.IgnoreQueryFilters()
            .Where(p => !p.IsDeleted).ToListAsync(ct);

        int added = 0;
        foreach (var role in roles)
        {
            // Each role must hold at most one non-deleted row per screen, compared ignoring case,
            // or ToDictionary throws.
            var mine = existing.Where(p => p.RoleId == role.Id)
                .ToDictionary(p => p.Screen, StringComparer.OrdinalIgnoreCase);

            foreach (var s in Screens.All.Where(s => !mine.ContainsKey(s.Key)))
            {
                var grantLike = s.GrantLike;
                // The lookup sees only rows that existed before this run, so a GrantLike screen
                // that is itself new yields null and every flag false.
                var like = grantLike != null ? mine.GetValueOrDefault(grantLike) : null;   // else empty grants
                // The name match is exact and case-sensitive; only a system role named
                // Administrator gets every flag set to true.
                bool isAdmin = role.IsSystem && role.Name == "Administrator";
                db.RolePermissions.Add(new RolePermission
                {
                    RoleId = role.Id,
                    Screen = s.Key,
                    View    = isAdmin || (like?.View    ?? false),
                    Create  = isAdmin || (like?.Create  ?? false),
                    Edit    = isAdmin || (like?.Edit    ?? false),
                    Delete  = isAdmin || (like?.Delete  ?? false),
                    Print   = isAdmin || (like?.Print   ?? false),
                    Export  = isAdmin || (like?.Export  ?? false),
                    Approve = isAdmin || (like?.Approve ?? false)
                });
                added++;
            }
        }
        if (added > 0) await db.SaveChangesAsync(ct);
    }
}
