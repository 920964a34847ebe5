/*
 * Administers a company's staff users and roles: it validates input, hashes passwords and PINs
 * through PasswordHasher, and saves through BririVexDbContext. Each public method loads the row,
 * checks its rules, changes the tracked entity and only then calls SaveChangesAsync, so a rule
 * that throws part-way saves nothing in that call. Updating or deleting a user and saving rights
 * run EnsureAdminRemainsAsync just before saving. That check treats a role as admin only when it
 * can view and edit both the users and roles screens, and it requires at least one active user
 * holding such a role.
 */
using System.Text.RegularExpressions;
using BririVex.Domain.Common;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace BririVex.Infrastructure.Services;

public sealed class SecurityAdminService
{
    public const int MinPasswordLength = 8;
    private readonly BririVexDbContext _db;
    private readonly PasswordHasher _hasher;

    public SecurityAdminService(BririVexDbContext db, PasswordHasher hasher)
    {
        _db = db;
        _hasher = hasher;
    }

    /// <summary>
    /// The two factories differ only in the flag passed to AdminRuleException: Bad is used for
    /// invalid or missing input, and Rule for requests refused by a business rule.
    /// </summary>
    private static AdminRuleException Bad(string m) => new(m, true);
    private static AdminRuleException Rule(string m) => new(m, false);

    // ---------------------------------------------------------------- users

    public async Task<AppUser> CreateUserAsync(Guid companyId, UserInput r)
    {
        // Validation runs before the password check, so a bad user name is reported before a short
        // password.
        await ValidateUserAsync(companyId, r, null);
        if (string.IsNullOrEmpty(r.Password) || r.Password.Length < MinPasswordLength)
            throw Bad($"Password must be at least {MinPasswordLength} characters.");

        var u = new AppUser { CompanyId = companyId };
        Apply(u, r);
        ApplyPin(u, r.Pin);
        u.PasswordHash = _hasher.Hash(r.Password);
        _db.Users.Add(u);
        await _db.SaveChangesAsync();
        return u;
    }

    public async Task<AppUser> UpdateUserAsync(Guid companyId, Guid id, UserInput r, Guid? currentUserId)
    {
        // The user is loaded before validation; the id is then passed to ValidateUserAsync so the
        // user's own name is not counted as a duplicate.
        var u = await _db.Users.FirstOrDefaultAsync(x => x.Id == id) ?? throw Bad("User not found.");
        await ValidateUserAsync(companyId, r, id);

        if (id == currentUserId && !r.IsActive)
            throw Rule("You cannot disable your own user.");

        // Apply overwrites every profile field. PIN and password are handled separately so that an
        // empty value keeps the stored hash.
        Apply(u, r);
        ApplyPin(u, r.Pin);
        // An empty password on update means keep the current one, while a non-empty one must still
        // meet the minimum length, e.g. "abc" is refused.
        if (!string.IsNullOrEmpty(r.Password))
        {
            if (r.Password.Length < MinPasswordLength)
                throw Bad($"Password must be at least {MinPasswordLength} characters.");
            u.PasswordHash = _hasher.Hash(r.Password);
        }
        // The check runs after the changes are applied to the tracked entity. The tracking query
        // in EnsureAdminRemainsAsync returns this same instance, so the proposed IsActive and
        // RoleId are judged, not the stored ones.
        await EnsureAdminRemainsAsync(companyId);
        await _db.SaveChangesAsync();
        return u;
    }

    public async Task ResetPasswordAsync(Guid id, string newPassword, bool mustChange)
    {
        var u = await _db.Users.FirstOrDefaultAsync(x => x.Id == id);
        if (u is null) throw Bad("User not found.");
        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < MinPasswordLength)
            throw Bad($"Password must be at least {MinPasswordLength} characters.");
        u.PasswordHash = _hasher.Hash(newPassword);
        u.MustChangePassword = mustChange;
        // A reset also clears the failed-login count and the lock, so the user can sign in at once
        // with the new password.
        u.FailedLogins = 0;
        u.LockedUntilUtc = null;
        await _db.SaveChangesAsync();
    }

    public async Task UnlockAsync(Guid id)
    {
        var u = await _db.Users.FirstOrDefaultAsync(x => x.Id == id);
        if (u is null) throw Bad("User not found.");
        u.FailedLogins = 0;
        u.LockedUntilUtc = null;
        await _db.SaveChangesAsync();
    }

    public async Task DeleteUserAsync(Guid companyId, Guid id, Guid? currentUserId)
    {
        var u = await _db.Users.FirstOrDefaultAsync(x => x.Id == id) ?? throw Bad("User not found.");
        if (id == currentUserId) throw Rule("You cannot delete your own user.");
        // The deleted user is excluded, so deleting the only active admin is refused even though
        // the row is still in the database.
        await EnsureAdminRemainsAsync(companyId, id);
        // The timestamp suffix changes the stored name. As a result, the uniqueness check in
        // ValidateUserAsync, which also searches rows hidden by query filters, no longer matches
        // the old name.
        u.UserName = $"{u.UserName}~del~{DateTime.UtcNow:yyMMddHHmmss}";
        u.IsActive = false;
        _db.Users.Remove(u);
        await _db.SaveChangesAsync();
    }

    private static void Apply(AppUser u, UserInput r)
    {
        u.UserName = r.UserName.Trim();
        u.FullName = r.FullName.Trim();
        u.Mobile = string.IsNullOrWhiteSpace(r.Mobile) ? null : r.Mobile.Trim();
        u.RoleId = r.RoleId;
        // A null branch list becomes empty and duplicates are dropped, e.g. [A, A, B] is stored as
        // [A, B].
        u.BranchIds = (r.BranchIds ?? new()).Distinct().ToList();
        u.HomePage = r.HomePage;
        u.IsActive = r.IsActive;
        u.MustChangePassword = r.MustChangePassword;
    }

    // User name = letters/digits/._@- (no spaces),
    // full name and role required, name unique, PIN 4–6 digits.
    private async Task ValidateUserAsync(Guid companyId, UserInput r, Guid? id)
    {
        if (string.IsNullOrWhiteSpace(r.UserName) || !UserNameRx.IsMatch(r.UserName.Trim()))
            throw Bad("User name: 3–40 letters, digits or . _ - @ (no spaces).");
        if (string.IsNullOrWhiteSpace(r.FullName))
            throw Bad("Full name is required.");
        // Mobile is optional; when given, after trimming it must be 6–15 of digits, '+', space or
        // '-'.
        if (r.Mobile is { Length: > 0 } m && !Regex.IsMatch(m.Trim(), @"^[0-9+ -]{6,15}$"))
            throw Bad("Mobile number is not valid.");
        if (!await _db.Roles.AnyAsync(x => x.Id == r.RoleId))
            throw Bad("Select a role (rights).");
        var name = r.UserName.Trim();
        // The comparison ignores case and query filters, so "Admin" clashes with a hidden "admin"
        // row. The user being edited is excluded through id.
        if (await _db.Users.IgnoreQueryFilters().AnyAsync(x => x.UserName.ToLower() == name.ToLower() && x.Id != id))
            throw Bad($"User name '{name}' is already used.");
        if (r.BranchIds is { Count: > 0 })
        {
            // Duplicates are removed before counting, so [A, A, B] needs exactly two branches of
            // this company to exist.
            var ids = r.BranchIds.Distinct().ToList();
            var found = await _db.Branches.CountAsync(b => b.CompanyId == companyId && ids.Contains(b.Id));
            if (found != ids.Count)
                throw Bad("One of the selected branches does not exist.");
        }
        // "-" is allowed through because ApplyPin reads it as clear; otherwise 4–6 digits, e.g.
        // "123" or "12a4" is refused.
        if (r.Pin is { Length: > 0 } pin && pin != "-" && !Regex.IsMatch(pin, @"^[0-9]{4,6}$"))
            throw Bad("PIN must be 4–6 digits.");
    }

    /// <summary>Applies the POS PIN: an empty value keeps the current PIN, "-" clears it.</summary>
    public void ApplyPin(AppUser u, string? pin)
    {
        // Null or empty keeps the existing PinHash untouched; this is what lets updates omit the
        // PIN.
        if (string.IsNullOrEmpty(pin)) return;
        u.PinHash = pin == "-" ? null : _hasher.Hash(pin);
    }

    // ---------------------------------------------------------------- roles

    /// <summary>Creates a role; optionally copying another role's rights.</summary>
    public async Task<Role> CreateRoleAsync(Guid companyId, string name, Guid? copyFrom)
    {
        name = (name ?? "").Trim();
        // Trimming happens first, so " A " has length 1 and is refused.
        if (name.Length is < 2 or > 60) throw Bad("Role name: 2–60 characters.");
        if (await _db.Roles.AnyAsync(r => r.Name == name))
            throw Bad($"Role '{name}' already exists.");

        var role = new Role { CompanyId = companyId, Name = name };
        // The source rows are read without tracking, so building the new role never changes the
        // copied role.
        var source = copyFrom is null
            ? new List<RolePermission>()
            : await _db.RolePermissions.AsNoTracking().Where(p => p.RoleId == copyFrom).ToListAsync();
        // Exactly one permission row per known screen is created; screens absent from the source,
        // or all screens when nothing is copied, get every right false.
        foreach (var s in Screens.All)
        {
            var p = source.FirstOrDefault(x => x.Screen == s.Key);
            role.Permissions.Add(new RolePermission
            {
                RoleId = role.Id, Screen = s.Key,
                View = p?.View ?? false, Create = p?.Create ?? false, Edit = p?.Edit ?? false,
                Delete = p?.Delete ?? false, Print = p?.Print ?? false, Export = p?.Export ?? false,
                Approve = p?.Approve ?? false
            });
        }
        _db.Roles.Add(role);
        await _db.SaveChangesAsync();
        return role;
    }

    public async Task RenameRoleAsync(Guid id, string name)
    {
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.Id == id) ?? throw Bad("Role not found.");
        name = (name ?? "").Trim();
        // A built-in role may still be saved under its current name, which lets the same call
        // succeed when nothing changes.
        if (role.IsSystem && role.Name != name) throw Rule("Built-in roles cannot be renamed.");
        if (name.Length is < 2 or > 60) throw Bad("Role name: 2–60 characters.");
        if (await _db.Roles.AnyAsync(r => r.Name == name && r.Id != id))
            throw Bad($"Role '{name}' already exists.");
        role.Name = name;
        await _db.SaveChangesAsync();
    }

    public async Task DeleteRoleAsync(Guid id)
    {
        var role = await _db.Roles.Include(r => r.Permissions).FirstOrDefaultAsync(r => r.Id == id)
                   ?? throw Bad("Role not found.");
        if (role.IsSystem) throw Rule("Built-in roles cannot be deleted.");
        var users = await _db.Users.CountAsync(u => u.RoleId == id);
        // Deletion is refused while any user still points at the role, e.g. "3 user(s) have this
        // role".
        if (users > 0) throw Rule($"{users} user(s) have this role. Move them to another role first.");
        // Free the name for a future role.
        role.Name = $"{role.Name}~del~{DateTime.UtcNow:yyMMddHHmmss}";
        foreach (var p in role.Permissions) _db.RolePermissions.Remove(p);
        _db.Roles.Remove(role);
        await _db.SaveChangesAsync();
    }

    public async Task<List<RightRow>> GetRightsAsync(Guid roleId)
    {
        var perms = await _db.RolePermissions.AsNoTracking().Where(p => p.RoleId == roleId).ToListAsync();
        // The result always has one row per known screen in Screens.All order; screens with no
        // stored permission come back all false.
        return Screens.All.Select(s =>
        {
            var p = perms.FirstOrDefault(x => x.Screen == s.Key);
            return new RightRow(s.Key,
                p?.View ?? false, p?.Create ?? false, p?.Edit ?? false, p?.Delete ?? false,
                p?.Print ?? false, p?.Export ?? false, p?.Approve ?? false);
        }).ToList();
    }

    /// <summary>Replaces a role's rights. Unknown screens are rejected; a set that leaves no auto-admin active is refused.</summary>
    public async Task SaveRightsAsync(Guid companyId, Guid roleId, IEnumerable<RightRow> rows)
    {
        if (!await _db.Roles.AnyAsync(r => r.Id == roleId)) throw Bad("Role not found.");
        // The rows are materialised once so the screen check and the update loop see the same
        // sequence.
        var list = rows.ToList();
        var unknown = list.FirstOrDefault(r => !Screens.Exists(r.Screen));
        if (unknown is not null) throw Bad($"Unknown screen '{unknown.Screen}'.");

        // Query filters are ignored so a soft-deleted row for the screen is reused and revived by
        // the IsDeleted reset below, instead of a second row being added.
        var existing = await _db.RolePermissions.IgnoreQueryFilters().Where(p => p.RoleId == roleId).ToListAsync();
        foreach (var r in list)
        {
            var any = r.View || r.Create || r.Edit || r.Delete || r.Print || r.Export || r.Approve;
            var p = existing.FirstOrDefault(x => x.Screen == r.Screen);
            if (p is null)
            {
                p = new RolePermission { RoleId = roleId, Screen = r.Screen };
                _db.RolePermissions.Add(p);
                // Adding the new row to existing means a screen repeated in the input updates that
                // same row, and the last occurrence wins.
                existing.Add(p);
            }
            p.IsDeleted = false;
            // Example: a row with only Print ticked is saved with View and Print both true; with
            // nothing ticked, View is false too.
            p.View = any;          // any right implies the right to see
            p.Create = r.Create;
            p.Edit = r.Edit;
            p.Delete = r.Delete;
            p.Print = r.Print;
            p.Export = r.Export;
            p.Approve = r.Approve;
        }
        // The check runs before SaveChangesAsync, so rights that would lock everyone out of users
        // and roles are refused and never written.
        await EnsureAdminRemainsAsync(companyId);
        await _db.SaveChangesAsync();
    }

    /// <summary>True when the role grants the auto-admin minimum: Users + Rights with view & edit.</summary>
    public static bool IsAdminRole(IEnumerable<RolePermission> perms)
        => AdminScreens.All(s => perms.Any(p => p.Screen == s && !p.IsDeleted && p.View && p.Edit));

    /// <summary>
    /// A change may not leave the company without an active administrator.
    /// Counts based on the persisted (plus added-but-unsaved) state, excluding the
    /// user being changed in <paramref name="excludeUserId"/>.
    /// </summary>
    public async Task EnsureAdminRemainsAsync(Guid companyId, Guid? excludeUserId = null)
    {
        // This is a tracking query, so users already changed in memory come back with their
        // proposed values rather than the stored ones.
        var users = await _db.Users.Where(u => u.CompanyId == companyId).ToListAsync();
        var roleIds = users.Select(u => u.RoleId).Distinct().ToList();
        // Only the two admin screens are loaded because IsAdminRole looks at nothing else.
        var perms = await _db.RolePermissions
            .Where(p => roleIds.Contains(p.RoleId) && AdminScreens.Contains(p.Screen))
            .ToListAsync();
        // include newly added, not-yet-saved rows so the check reflects the proposed state
        perms.AddRange(_db.ChangeTracker.Entries<RolePermission>()
            .Where(e => e.State == EntityState.Added
                        && roleIds.Contains(e.Entity.RoleId)
                        && AdminScreens.Contains(e.Entity.Screen))
            .Select(e => e.Entity));

        // Example: a role with view+edit on settings.users but only view on settings.roles is not
        // an admin role.
        var adminRoles = perms.GroupBy(p => p.RoleId)
            .Where(g => IsAdminRole(g)).Select(g => g.Key).ToHashSet();
        // Soft-deleted and inactive users never count, nor does the excluded user, even when they
        // hold an admin role.
        var safe = users.Any(u => u.Id != excludeUserId && u.IsActive && !u.IsDeleted && adminRoles.Contains(u.RoleId));
        if (!safe)
            throw Rule("This would leave no active administrator (a user who can edit Users and Rights). Keep at least one.");
    }

    // user name: letters, digits, ., _, -, @ and no spaces
    private static readonly Regex UserNameRx = new(@"^[A-Za-z0-9._@-]{3,40}$", RegexOptions.Compiled);
    /// <summary>
    /// Both screens are required together; IsAdminRole matches these keys exactly.
    /// </summary>
    private static readonly string[] AdminScreens = { "settings.users", "settings.roles" };
}
