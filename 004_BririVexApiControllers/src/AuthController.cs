/*
 * Handles one-time first setup, sign-in and password change for the back office. Setup runs only
 * while the seeder reports the database uninitialised. Login first checks credentials and lockout,
 * then picks a branch the user may use, then asks the licence service to accept the device. Only
 * after all of these pass does it reset the failure counters, write an audit entry and return a
 * token, the allowed branches and the viewable screens.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Licensing;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

[ApiController]
[Route("api")]
public sealed class AuthController : ControllerBase
{
    private readonly BririVexDbContext _db;
    private readonly PasswordHasher _hasher;
    private readonly TokenService _tokens;
    private readonly AuthOptions _opt;
    private readonly DataSeeder _seeder;
    private readonly LicenceService _licence;

    public AuthController(BririVexDbContext db, PasswordHasher hasher, TokenService tokens, AuthOptions opt, DataSeeder seeder, LicenceService licence)
    {
        _db = db;
        _hasher = hasher;
        _tokens = tokens;
        _opt = opt;
        _seeder = seeder;
        _licence = licence;
    }

    /// <summary>Is the database set up yet?</summary>
    [HttpGet("setup/status"), AllowAnonymous]
    public async Task<IActionResult> SetupStatus() => Ok(new { initialised = await _seeder.IsInitialisedAsync() });

    /// <summary>First-launch one-time setup: creates the company and first admin.</summary>
    [HttpPost("setup"), AllowAnonymous]
    public async Task<IActionResult> Setup(SetupRequest r)
    {
        // Returns 409 once seeding has happened, so setup can run only once.
        if (await _seeder.IsInitialisedAsync())
            return Conflict(new { error = "Already set up." });
        // The state code must be exactly two characters, and the company name must not be blank.
        if (string.IsNullOrWhiteSpace(r.CompanyName) || r.StateCode.Length != 2)
            return BadRequest(new { error = "Company name and 2-digit GST state code are required." });
        try
        {
            var company = await _seeder.SeedAsync(new SeedRequest(
                r.CompanyName.Trim(), r.StateCode, r.State, r.AdminUserName.Trim(), r.AdminPassword, r.Gstin));
            return Ok(new { companyId = company.Id });
        }
        catch (ArgumentException ex)
        {
            // The seeder refuses a short admin password before anything is saved.
            return BadRequest(new { error = ex.Message });
        }
    }

    public sealed record SetupRequest(string CompanyName, string StateCode, string State, string Gstin,
        string AdminUserName, string AdminPassword);

    public sealed record LoginRequest(string UserName, string Password, Guid? BranchId);

    [HttpPost("auth/login"), AllowAnonymous]
    public async Task<IActionResult> Login(LoginRequest r)
    {
        // Trimmed and lower-cased, then matched against lower-cased stored names, so " Admin "
        // finds "admin". A null name becomes empty and finds no user.
        var name = (r.UserName ?? "").Trim().ToLower();
        // Global query filters are bypassed, so the lookup spans all companies. Deleted users are
        // excluded by hand instead.
        var user = await _db.Users.IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.UserName.ToLower() == name && !u.IsDeleted);
        // Unknown and inactive users get the same message as a wrong password.
        if (user is null || !user.IsActive)
            return Unauthorized(new { error = "Invalid user name or password." });
        // A null lock time compares false, so the user is not locked. This check comes before the
        // password check, so tries during a lockout don't add failures.
        if (user.LockedUntilUtc > DateTime.UtcNow)
            return Unauthorized(new { error = $"Account locked. Try again after {user.LockedUntilUtc:HH:mm} UTC." });
        if (!_hasher.Verify(r.Password, user.PasswordHash))
        {
            user.FailedLogins++;
            // With MaxFailedLogins 5 and LockoutMinutes 15, the fifth wrong password locks the
            // account for 15 minutes and resets the counter, so five more failures are needed to
            // lock it again.
            if (user.FailedLogins >= _opt.MaxFailedLogins)
            {
                user.LockedUntilUtc = DateTime.UtcNow.AddMinutes(_opt.LockoutMinutes);
                user.FailedLogins = 0;
            }
            _db.AuditLogs.Add(new AuditLog { CompanyId = user.CompanyId, UserId = user.Id, AtUtc = DateTime.UtcNow, Action = "login.failed" });
            // The failure count and audit entry are saved before the 401 is returned.
            await _db.SaveChangesAsync();
            return Unauthorized(new { error = "Invalid user name or password." });
        }

        // Which branches can this user use? (empty list = all)
        var all = await _db.Branches.IgnoreQueryFilters().Where(b => b.CompanyId == user.CompanyId && !b.IsDeleted).ToListAsync();
        // An empty BranchIds list allows every non-deleted branch of the company.
        var allowed = user.BranchIds.Count == 0 ? all : all.Where(b => user.BranchIds.Contains(b.Id)).ToList();
        // With no requested branch, a head office comes first, otherwise the first allowed branch.
        // With no allowed branches the id is null and the request is rejected below.
        var bid = r.BranchId ?? allowed.OrderByDescending(b => b.IsHeadOffice).FirstOrDefault()?.Id;
        // A requested branch must be in the allowed list, even if it exists in the company.
        var branch = allowed.FirstOrDefault(b => b.Id == bid);
        if (branch is null) return Unauthorized(new { error = "You are not allowed in this branch." });

        // Single-device licence check.
        var deviceError = await _licence.CheckDeviceAsync(_db,
            Request.Headers["X-Device-Id"].FirstOrDefault(),
            Request.Headers.UserAgent.ToString(),
            HttpContext.Connection.RemoteIpAddress?.ToString(), user.UserName);
        // The licence flag lets the client tell a device refusal apart from a credential failure.
        if (deviceError is not null)
            return StatusCode(403, new { error = deviceError, licence = true });

        // The counters are cleared only after the branch and device checks both pass.
        user.FailedLogins = 0;
        user.LockedUntilUtc = null;
        _db.AuditLogs.Add(new AuditLog { CompanyId = user.CompanyId, BranchId = branch.Id, UserId = user.Id, AtUtc = DateTime.UtcNow, Action = "login" });
        await _db.SaveChangesAsync();
        // Only screens the role may view are returned.
        var perms = await _db.RolePermissions.AsNoTracking().Where(p => p.RoleId == user.RoleId && p.View)
            .Select(p => p.Screen).ToListAsync();
        return Ok(new
        {
            token = _tokens.Issue(user, branch.Id),
            user = new { user.Id, user.UserName, user.FullName, user.HomePage, user.MustChangePassword },
            branch = new { branch.Id, branch.Name },
            branches = allowed.Select(b => new { b.Id, b.Name }),
            screens = perms,
        });
    }

    public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

    [HttpPost("auth/change-password"), Authorize]
    public async Task<IActionResult> ChangePassword(ChangePasswordRequest r, [FromServices] IRequestContext ctx)
    {
        // The user id comes from the request context. FirstAsync throws if no such user exists.
        var user = await _db.Users.FirstAsync(u => u.Id == ctx.UserId);
        if (!_hasher.Verify(r.CurrentPassword, user.PasswordHash))
            return BadRequest(new { error = "Current password is wrong." });
        if (r.NewPassword.Length < SecurityAdminService.MinPasswordLength)
            return BadRequest(new { error = "Use at least 8 characters." });
        user.PasswordHash = _hasher.Hash(r.NewPassword);
        // Clears the flag that login reports to the client.
        user.MustChangePassword = false;
        await _db.SaveChangesAsync();
        return NoContent();
    }
}
