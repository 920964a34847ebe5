/*
 * Serves the settings endpoints under api/settings for staff accounts, roles and per-screen
 * rights, each guarded by a Permission attribute. Handlers hand rule checks and changes to
 * SecurityAdminService and wrap them in Run, which turns AdminRuleException into 400 or 422
 * responses. User actions and rights saves then stage an audit row on the shared BririVexDbContext and
 * call SaveChangesAsync, so the audit row is written with whatever else is pending on that
 * context. The list endpoints read from the context without tracking and build anonymous results
 * in memory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

[ApiController, Authorize, Route("api/settings")]
public sealed class UsersController : ControllerBase
{
    private readonly BririVexDbContext _db;
    private readonly IRequestContext _ctx;
    private readonly SecurityAdminService _svc;
    public UsersController(BririVexDbContext db, IRequestContext ctx, SecurityAdminService svc) { _db = db; _ctx = ctx; _svc = svc; }
    /// <summary>
    /// Throws InvalidOperationException when the request context has no company id, so every
    /// endpoint that reads it needs a caller with a company.
    /// </summary>
    private Guid Company => _ctx.CompanyId!.Value;

    private async Task<IActionResult> Run(Func<Task<IActionResult>> f)
    {
        // The exception filters are tried in order: validation failures become 400, any other rule
        // breach becomes 422, and every other exception passes through unchanged.
        try { return await f(); }
        catch (AdminRuleException ex) when (ex.IsValidation) { return BadRequest(new { error = ex.Message }); }
        catch (AdminRuleException ex) { return UnprocessableEntity(new { error = ex.Message }); }
    }

    /// <summary>
    /// Only stages the row on the context, with Entity fixed to AppUser; nothing is written until
    /// the caller's SaveChangesAsync, which is why each user action calls it after Audit.
    /// </summary>
    private void Audit(string action, Guid? id, string? detail = null)
        => _db.AuditLogs.Add(new AuditLog { CompanyId = Company, BranchId = _ctx.BranchId, UserId = _ctx.UserId, AtUtc = DateTime.UtcNow, Action = action, Entity = "AppUser", EntityId = id, Detail = detail });

    // ============================ Users ============================

    /// <summary>The users, with their role names and allowed branches.</summary>
    [HttpGet("users"), Permission("settings.users", PermissionAction.View)]
    public async Task<IActionResult> Users()
    {
        // Roles and branches are loaded whole into id-to-name maps so the projection below
        // resolves names in memory without a join; an id missing from a map shows as "?".
        var roles = await _db.Roles.AsNoTracking().ToDictionaryAsync(r => r.Id, r => r.Name);
        var branches = await _db.Branches.AsNoTracking().ToDictionaryAsync(b => b.Id, b => b.Name);
        var users = await _db.Users.AsNoTracking().OrderBy(u => u.UserName).ToListAsync();
        // One timestamp for all rows, so every locked flag is judged against the same moment; a
        // user whose LockedUntilUtc has passed is reported as not locked, though the old value is
        // still returned.
        var now = DateTime.UtcNow;
        // An empty BranchIds means unrestricted and shows as All branches; for ids [A, B] where
        // only A is known, branchNames becomes A's name followed by ", ?".
        return Ok(users.Select(u => new
        {
            u.Id, u.UserName, u.FullName, u.Mobile, u.RoleId,
            roleName = roles.GetValueOrDefault(u.RoleId, "?"),
            u.BranchIds,
            branchNames = u.BranchIds.Count == 0 ? "All branches" : string.Join(", ", u.BranchIds.Select(b => branches.GetValueOrDefault(b, "?"))),
            homePage = u.HomePage.ToString(), u.IsActive, u.MustChangePassword,
            hasPin = u.PinHash != null,
            locked = u.LockedUntilUtc.HasValue && u.LockedUntilUtc.Value > now, u.LockedUntilUtc, u.FailedLogins,
            isMe = u.Id == _ctx.UserId
        }));
    }

    public sealed record UserDto(
        string? UserName, string? FullName, string? Mobile, Guid RoleId,
        List<Guid> BranchIds, HomePage HomePage, bool IsActive, bool MustChangePassword,
        string? Password, string? Pin);

    /// <summary>
    /// A null user name or full name becomes an empty string, so the service always receives
    /// non-null text; the other fields pass through unchanged.
    /// </summary>
    private static UserInput In(UserDto d) => new(d.UserName ?? "", d.FullName ?? "", d.Mobile, d.RoleId,
        d.BranchIds, d.HomePage, d.IsActive, d.MustChangePassword, d.Password, d.Pin);

    /// <summary>Creates a user.</summary>
    [HttpPost("users"), Permission("settings.users", PermissionAction.Create)]
    public Task<IActionResult> CreateUser(UserDto d) => Run(async () =>
    {
        // The service call comes first: if it throws a rule exception, Run returns the error and
        // no audit row is staged or saved.
        var u = await _svc.CreateUserAsync(Company, In(d));
        Audit("user.create", u.Id, u.UserName);
        await _db.SaveChangesAsync();
        return Ok(new { u.Id });
    });

    /// <summary>Edits a user (the password when changed).</summary>
    [HttpPut("users/{id:guid}"), Permission("settings.users", PermissionAction.Edit)]
    public Task<IActionResult> UpdateUser(Guid id, UserDto d) => Run(async () =>
    {
        // The returned user carries the role after the update, and that RoleId is the one whose
        // cache entry is invalidated below.
        var u = await _svc.UpdateUserAsync(Company, id, In(d), _ctx.UserId);
        PermissionCache.Invalidate(HttpContext.RequestServices, u.RoleId);   // the role may have changed
        Audit("user.update", id, u.UserName);
        await _db.SaveChangesAsync();
        return Ok(new { u.Id });
    });

    /// <summary>
    /// MustChange defaults to true, so the flag is set unless the request body explicitly sends
    /// false.
    /// </summary>
    public sealed record ResetPasswordDto(string NewPassword, bool MustChange = true);

    /// <summary>Resets a user's password.</summary>
    [HttpPost("users/{id:guid}/reset-password"), Permission("settings.users", PermissionAction.Edit)]
    public Task<IActionResult> ResetPassword(Guid id, ResetPasswordDto d) => Run(async () =>
    {
        await _svc.ResetPasswordAsync(id, d.NewPassword, d.MustChange);
        Audit("user.reset-password", id);
        await _db.SaveChangesAsync();
        return NoContent();
    });

    /// <summary>Unlocks a user.</summary>
    [HttpPost("users/{id:guid}/unlock"), Permission("settings.users", PermissionAction.Edit)]
    public Task<IActionResult> Unlock(Guid id) => Run(async () =>
    {
        await _svc.UnlockAsync(id);
        Audit("user.unlock", id);
        await _db.SaveChangesAsync();
        return NoContent();
    });

    /// <summary>Deletes a user (not yourself, and not the last active user).</summary>
    [HttpDelete("users/{id:guid}"), Permission("settings.users", PermissionAction.Delete)]
    public Task<IActionResult> DeleteUser(Guid id) => Run(async () =>
    {
        await _svc.DeleteUserAsync(Company, id, _ctx.UserId);
        Audit("user.delete", id);
        await _db.SaveChangesAsync();
        return NoContent();
    });

    // ============================ Roles & rights ============================

    /// <summary>The screens rights can be granted on.</summary>
    [HttpGet("screens"), Permission("settings.roles", PermissionAction.View)]
    public IActionResult ScreenList() => Ok(Screens.All.Select(s => new { s.Key, s.Module, s.Title, s.LegacyForm }));

    /// <summary>The roles, with their user counts.</summary>
    [HttpGet("roles"), Permission("settings.users", PermissionAction.View)]
    public async Task<IActionResult> Roles()
    {
        var roles = await _db.Roles.AsNoTracking().OrderBy(r => r.Name).ToListAsync();
        // The count is grouped in the database and returns one row per role that has users; roles
        // with none fall back to 0 below.
        var counts = await _db.Users.AsNoTracking().GroupBy(u => u.RoleId)
            .Select(g => new { Key = g.Key, n = g.Count() }).ToListAsync();
        return Ok(roles.Select(r => new
        {
            r.Id, r.Name, r.IsSystem, users = counts.FirstOrDefault(c => c.Key == r.Id)?.n ?? 0
        }));
    }

    public sealed record RoleDto(string Name, Guid? CopyFrom);

    /// <summary>Creates a role.</summary>
    [HttpPost("roles"), Permission("settings.roles", PermissionAction.Create)]
    public Task<IActionResult> CreateRole(RoleDto d) => Run(async () =>
    {
        // Unlike the user actions, role create, rename and delete add no audit row here.
        var r = await _svc.CreateRoleAsync(Company, d.Name, d.CopyFrom);
        return Ok(new { r.Id });
    });

    /// <summary>Renames a role.</summary>
    [HttpPut("roles/{id:guid}"), Permission("settings.roles", PermissionAction.Edit)]
    public Task<IActionResult> RenameRole(Guid id, RoleDto d) => Run(async () =>
    {
        await _svc.RenameRoleAsync(id, d.Name);
        return NoContent();
    });

    /// <summary>Deletes a role that has no users.</summary>
    [HttpDelete("roles/{id:guid}"), Permission("settings.roles", PermissionAction.Delete)]
    public Task<IActionResult> DeleteRole(Guid id) => Run(async () =>
    {
        await _svc.DeleteRoleAsync(id);
        // Invalidation follows the delete, so a rule failure in the service skips it.
        PermissionCache.Invalidate(HttpContext.RequestServices, id);
        return NoContent();
    });

    /// <summary>A role's rights (every screen, with its flags).</summary>
    [HttpGet("roles/{id:guid}/rights"), Permission("settings.roles", PermissionAction.View)]
    public async Task<IActionResult> Rights(Guid id)
    {
        // Existence is checked first, so an unknown id returns 404 instead of reaching the
        // service.
        if (!await _db.Roles.AnyAsync(r => r.Id == id)) return NotFound(new { error = "Role not found." });
        var rows = await _svc.GetRightsAsync(id);
        return Ok(rows.Select(r =>
        {
            // First throws if a row's Screen key is not in Screens.All, so every row the service
            // returns must name a listed screen.
            var s = Screens.All.First(x => x.Key == r.Screen);
            return new { r.Screen, s.Module, s.Title, r.View, r.Create, r.Edit, r.Delete, r.Print, r.Export, r.Approve };
        }));
    }

    /// <summary>Saves a role's rights.</summary>
    [HttpPut("roles/{id:guid}/rights"), Permission("settings.roles", PermissionAction.Edit)]
    public Task<IActionResult> SaveRights(Guid id, List<RightRow> rows) => Run(async () =>
    {
        await _svc.SaveRightsAsync(Company, id, rows);
        PermissionCache.Invalidate(HttpContext.RequestServices, id);
        // Written inline rather than through Audit because this entry's Entity is Role, not
        // AppUser.
        _db.AuditLogs.Add(new AuditLog { CompanyId = Company, BranchId = _ctx.BranchId, UserId = _ctx.UserId, AtUtc = DateTime.UtcNow, Action = "rights.save", Entity = "Role", EntityId = id });
        await _db.SaveChangesAsync();
        return NoContent();
    });
}
