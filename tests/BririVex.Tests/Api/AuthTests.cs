/*
 * Exercises first-time setup, sign-in, users, roles and rights, company and branch details, and
 * the licence through the HTTP API. Most tests run against the shared ApiFactory fixture and its
 * admin client; the setup test builds and disposes its own ApiFactory so that it starts with no
 * company. UserAsync creates users by role name through the settings API, and Login posts
 * credentials from a fresh client with no token. Two tests read audit rows or auth options
 * directly from the fixture's services. The device test sends an X-Device-Id header to make logins
 * count as separate PCs against the licence's seats.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Licensing;

namespace BririVex.Tests.Api;

/// <summary>First setup, sign-in, users, roles and rights, company and branches, licence.</summary>
public class AuthTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public AuthTests(ApiFactory api) => _api = api;

    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Setup body with a fixed admin user and password; company and state code vary so the test can
    /// send bad values.
    /// </summary>
    private static object Setup(string company, string stateCode) => new
    {
        companyName = company, stateCode, state = "Karnataka", gstin = (string?)null,
        adminUserName = "boss", adminPassword = "boss-pass-1",
    };

    /// <summary>A new user of the named role (Cashier when none), with the given password.</summary>
    private async Task<Guid> UserAsync(HttpClient admin, string name, string password, string role = "Cashier", params Guid[] branches)
    {
        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        var roleId = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == role).GetProperty("id").GetGuid();
        var res = await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = name, fullName = name, roleId, branchIds = branches,
            homePage = "Cashier", isActive = true, mustChangePassword = false, password,
        });
        return (await Json(res)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Uses a new client each time, so every sign-in attempt is anonymous and carries no token or
    /// device header.
    /// </summary>
    private Task<HttpResponseMessage> Login(string user, string password, Guid? branchId = null)
        => _api.CreateClient().PostAsJsonAsync("/api/auth/login", new { userName = user, password, branchId });

    [Fact]
    public async Task First_setup_runs_once_and_refuses_a_blank_company_or_a_bad_state_code()
    {
        // A new fixture of its own, since the shared one is already set up and setup refuses a
        // second run; await using disposes it at the end.
        await using var api = new ApiFactory();
        var client = api.CreateClient();
        Assert.False((await Json(await client.GetAsync("/api/setup/status"))).GetProperty("initialised").GetBoolean());
        // A blank company name, a one-digit state code and a five-character password are each
        // refused with 400 before setup succeeds.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/setup", Setup(" ", "29"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/setup", Setup("Shop", "2"))).StatusCode);
        var shortPassword = await client.PostAsJsonAsync("/api/setup", new { companyName = "Shop", stateCode = "29", state = "Karnataka", adminUserName = "boss", adminPassword = "short" });
        Assert.Equal(HttpStatusCode.BadRequest, shortPassword.StatusCode);
        Assert.Equal("Admin password must be at least 8 characters.", (await shortPassword.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        await Json(await client.PostAsJsonAsync("/api/setup", Setup("Shop", "29")));
        Assert.True((await Json(await client.GetAsync("/api/setup/status"))).GetProperty("initialised").GetBoolean());
        // Once setup has run, a repeat is refused with 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/setup", Setup("Shop", "29"))).StatusCode);

        var boss = await api.LoginAsync("boss", "boss-pass-1");
        var company = await Json(await boss.GetAsync("/api/company"));
        Assert.Equal("Shop", company.GetProperty("name").GetString());
        Assert.Equal("29", company.GetProperty("stateCode").GetString());
    }

    [Fact]
    public async Task Sign_in_returns_a_token_and_screens_locks_after_repeated_failures_and_writes_audit_rows()
    {
        var admin = await _api.AdminAsync();
        var id = await UserAsync(admin, "lock1", "lock-pass-1");

        var ok = await Json(await Login("lock1", "lock-pass-1"));
        Assert.False(string.IsNullOrEmpty(ok.GetProperty("token").GetString()));
        // The token comes with the screen keys the user may open; a Cashier's include sales.pos.
        Assert.Contains("sales.pos", ok.GetProperty("screens").EnumerateArray().Select(s => s.GetString()));

        // The lockout limit is read from the registered AuthOptions, so the test follows whatever
        // limit the host is configured with.
        var max = _api.Services.GetRequiredService<BririVex.Api.Security.AuthOptions>().MaxFailedLogins;
        for (var i = 0; i < max; i++)
            Assert.Equal(HttpStatusCode.Unauthorized, (await Login("lock1", "wrong-pass")).StatusCode);
        // After max failures even the right password is refused with 401 and a message that
        // mentions the lock.
        var locked = await Login("lock1", "lock-pass-1");
        Assert.Equal(HttpStatusCode.Unauthorized, locked.StatusCode);
        Assert.Contains("locked", await locked.Content.ReadAsStringAsync());

        using (var scope = _api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
            // One login.failed audit row per failed attempt, and a single login row from the one
            // success before the failures.
            Assert.Equal(max, await db.AuditLogs.CountAsync(a => a.UserId == id && a.Action == "login.failed"));
            Assert.Equal(1, await db.AuditLogs.CountAsync(a => a.UserId == id && a.Action == "login"));
        }

        // An admin unlock lets the same password sign in again.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsync($"/api/settings/users/{id}/unlock", null)).StatusCode);
        await Json(await Login("lock1", "lock-pass-1"));
    }

    [Fact]
    public async Task Sign_in_refuses_a_branch_the_user_may_not_use()
    {
        var admin = await _api.AdminAsync();
        var branches = await admin.GetFromJsonAsync<JsonElement>("/api/company/branch-list");
        // Takes the first entry of the branch list as the head office.
        var ho = branches.EnumerateArray().First().GetProperty("id").GetGuid();
        var other = (await Json(await admin.PostAsJsonAsync("/api/company/branches", Branch("BRX", false)))).GetProperty("id").GetGuid();
        await UserAsync(admin, "hoonly", "hoonly-pass", "Cashier", ho);

        // A user bound only to the head office is refused with 401 when asking for another branch;
        // with no branch given, sign-in lands on the head office.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("hoonly", "hoonly-pass", other)).StatusCode);
        var ok = await Json(await Login("hoonly", "hoonly-pass"));
        Assert.Equal(ho, ok.GetProperty("branch").GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Change_password_needs_the_current_one_and_eight_characters()
    {
        var admin = await _api.AdminAsync();
        await UserAsync(admin, "pw1", "pw1-pass-1");
        var user = await _api.LoginAsync("pw1", "pw1-pass-1");

        // A wrong current password and a new password under eight characters each give 400; only a
        // valid change returns 204.
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "nope-nope", newPassword = "pw1-pass-2" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await user.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "pw1-pass-1", newPassword = "short" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await user.PostAsJsonAsync("/api/auth/change-password", new { currentPassword = "pw1-pass-1", newPassword = "pw1-pass-2" })).StatusCode);
        // After the change the old password no longer signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("pw1", "pw1-pass-1")).StatusCode);
        await Json(await Login("pw1", "pw1-pass-2"));
    }

    [Fact]
    public async Task Users_are_listed_created_edited_reset_and_deleted()
    {
        var admin = await _api.AdminAsync();
        var id = await UserAsync(admin, "clerk1", "clerk-pass-1");
        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        var manager = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Manager").GetProperty("id").GetGuid();

        var edit = new { userName = "clerk1", fullName = "Clerk Renamed", roleId = manager, branchIds = Array.Empty<Guid>(), homePage = "Admin", isActive = true, mustChangePassword = false };
        // The edit moves the user to the Manager role and renames them; the listing then shows the
        // new name and role name.
        await Json(await admin.PutAsJsonAsync($"/api/settings/users/{id}", edit));
        var row = (await admin.GetFromJsonAsync<JsonElement>("/api/settings/users")).EnumerateArray().Single(u => u.GetProperty("id").GetGuid() == id);
        Assert.Equal("Clerk Renamed", row.GetProperty("fullName").GetString());
        Assert.Equal("Manager", row.GetProperty("roleName").GetString());

        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync($"/api/settings/users/{id}/reset-password", new { newPassword = "short" })).StatusCode);
        // A reset by an admin sets the mustChangePassword flag, which the next sign-in reports.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync($"/api/settings/users/{id}/reset-password", new { newPassword = "clerk-pass-2" })).StatusCode);
        var login = await Json(await Login("clerk1", "clerk-pass-2"));
        Assert.True(login.GetProperty("user").GetProperty("mustChangePassword").GetBoolean());

        // isMe marks the signed-in admin's own row; deleting yourself is refused with 422.
        var me = (await admin.GetFromJsonAsync<JsonElement>("/api/settings/users")).EnumerateArray().Single(u => u.GetProperty("isMe").GetBoolean()).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.DeleteAsync($"/api/settings/users/{me}")).StatusCode);
        // A deleted user drops out of the listing and can no longer sign in.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/settings/users/{id}")).StatusCode);
        Assert.DoesNotContain((await admin.GetFromJsonAsync<JsonElement>("/api/settings/users")).EnumerateArray(), u => u.GetProperty("id").GetGuid() == id);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("clerk1", "clerk-pass-2")).StatusCode);
    }

    [Fact]
    public async Task Editing_a_roles_rights_takes_effect_on_the_next_request()
    {
        var admin = await _api.AdminAsync();
        Assert.Contains((await admin.GetFromJsonAsync<JsonElement>("/api/settings/screens")).EnumerateArray(), s => s.GetProperty("key").GetString() == "settings.users");
        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        var cashier = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Cashier").GetProperty("id").GetGuid();
        // A new role copied from Cashier, then renamed; the user made with it is refused the users
        // screen at first.
        var role = (await Json(await admin.PostAsJsonAsync("/api/settings/roles", new { name = "Auditors", copyFrom = cashier }))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/settings/roles/{role}", new { name = "Auditor" })).StatusCode);
        await UserAsync(admin, "audit1", "audit-pass-1", "Auditor");
        var user = await _api.LoginAsync("audit1", "audit-pass-1");
        Assert.Equal(HttpStatusCode.Forbidden, (await user.GetAsync("/api/settings/users")).StatusCode);

        var rights = new[] { new { screen = "settings.users", view = true, create = false, edit = false, delete = false, print = false, export = false, approve = false } };
        // Granting view on settings.users takes effect for the same signed-in client, with no new
        // sign-in, so rights are read when each request is made.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync($"/api/settings/roles/{role}/rights", rights)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await user.GetAsync("/api/settings/users")).StatusCode);

        // A role with a user on it and the seeded Cashier role are both refused deletion with 422;
        // a fresh role with no users and no copied rights can be deleted.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.DeleteAsync($"/api/settings/roles/{role}")).StatusCode);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.DeleteAsync($"/api/settings/roles/{cashier}")).StatusCode);
        var spare = (await Json(await admin.PostAsJsonAsync("/api/settings/roles", new { name = "Spare", copyFrom = (Guid?)null }))).GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/settings/roles/{spare}")).StatusCode);
    }

    private static object Branch(string code, bool headOffice, string? gstin = null) => new
    {
        code, name = "Branch " + code, address = Address(), phone = (string?)null, gstin, isHeadOffice = headOffice,
    };

    private static object Address() => new
    {
        line1 = "1 Main Rd", line2 = (string?)null, line3 = (string?)null, city = "Bengaluru", district = (string?)null,
        state = "Karnataka", stateCode = "29", pincode = "560001",
    };

    [Fact]
    public async Task Company_profile_checks_the_gstin_check_digit()
    {
        var admin = await _api.AdminAsync();
        // Builds a full company profile that differs only in its GSTIN.
        object Profile(string gstin) => new
        {
            code = "001", name = "Test Traders", subHeading = (string?)null, address = Address(), email = "a@b.in",
            phone = (string?)null, altPhone = (string?)null, gstin, pan = (string?)null, fssai = (string?)null,
            jurisdiction = (string?)null, bank = (object?)null, invoiceFooter = "Thank you", invoiceTerms = (string?)null,
            financialYearStartMonth = 4, booksLockedUpTo = (string?)null,
        };
        // The two GSTINs differ only in their last character; the first is refused with a message
        // naming the check digit, the second is saved and read back.
        var bad = await admin.PutAsJsonAsync("/api/company", Profile("29ABCDE1234F1ZA"));
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("check digit", await bad.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PutAsJsonAsync("/api/company", Profile("29ABCDE1234F1ZW"))).StatusCode);

        Assert.Equal("29ABCDE1234F1ZW", (await Json(await admin.GetAsync("/api/company/details"))).GetProperty("gstin").GetString());
    }

    [Fact]
    public async Task Branches_are_created_edited_listed_and_deleted_but_not_the_head_office()
    {
        var admin = await _api.AdminAsync();
        var id = (await Json(await admin.PostAsJsonAsync("/api/company/branches", Branch("BR2", false)))).GetProperty("id").GetGuid();
        // Branches apply the same GSTIN check: the value the company profile refused gives 400
        // here too.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/company/branches", Branch("BR3", false, "29ABCDE1234F1ZA"))).StatusCode);
        await Json(await admin.PutAsJsonAsync($"/api/company/branches/{id}", Branch("BR2", false, "29ABCDE1234F1ZW")));

        var list = await Json(await admin.GetAsync("/api/company/branches"));
        // The head office is expected first in the branch listing.
        Assert.True(list[0].GetProperty("isHeadOffice").GetBoolean());
        Assert.Equal("29ABCDE1234F1ZW", list.EnumerateArray().Single(b => b.GetProperty("id").GetGuid() == id).GetProperty("gstin").GetString());
        Assert.Contains((await Json(await admin.GetAsync("/api/company/branch-list"))).EnumerateArray(), b => b.GetProperty("code").GetString() == "BR2");

        var ho = list[0].GetProperty("id").GetGuid();
        // The head office cannot be deleted (422); any other branch can, and it then drops out of
        // the branch list.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await admin.DeleteAsync($"/api/company/branches/{ho}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/company/branches/{id}")).StatusCode);
        Assert.DoesNotContain((await Json(await admin.GetAsync("/api/company/branch-list"))).EnumerateArray(), b => b.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task Licence_shows_the_trial_anonymously_and_refuses_keys_made_here()
    {
        // The licence is read from a client with no token; a new install reports the trial state
        // with 1 to 14 days left and a machine id of four groups of four hex digits.
        var licence = await Json(await _api.CreateClient().GetAsync("/api/licence"));
        var status = licence.GetProperty("status");
        Assert.Equal("trial", status.GetProperty("state").GetString());
        Assert.InRange(status.GetProperty("daysLeft").GetInt32(), 1, 14);
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", status.GetProperty("machineId").GetString());

        var admin = await _api.AdminAsync();
        // A blank key gives 400 before any parsing.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/licence/activate", new { key = "  " })).StatusCode);
        // Each made-up key must be refused with 400, and the error must match what
        // LicenceFormat.Parse reports for that same key.
        foreach (var key in new[] { "not-a-key", "eyJtaWQiOiJ4In0.c2lnbmF0dXJl" })
        {
            var made = await admin.PostAsJsonAsync("/api/licence/activate", new { key });
            Assert.Equal(HttpStatusCode.BadRequest, made.StatusCode);
            Assert.Equal(LicenceFormat.Parse(key).error, (await made.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
    }

    [Fact]
    public async Task Licence_devices_fill_the_seats_and_your_own_pc_cannot_be_removed()
    {
        var admin = await _api.AdminAsync();
        // Signs in as admin with a given device id and a matching user agent, so each distinct id
        // counts as a separate device.
        async Task<HttpResponseMessage> LoginFrom(string device)
        {
            var client = _api.CreateClient();
            client.DefaultRequestHeaders.Add("X-Device-Id", device);
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"Test/{device}");
            return await client.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = ApiFactory.AdminPassword });
        }
        await Json(await LoginFrom("pc-a"));
        await Json(await LoginFrom("pc-b"));

        var mine = _api.CreateClient();
        // Reuses the admin's bearer token but sends pc-a as the device, so the listing flags pc-a
        // as current.
        mine.DefaultRequestHeaders.Authorization = admin.DefaultRequestHeaders.Authorization;
        mine.DefaultRequestHeaders.Add("X-Device-Id", "pc-a");
        var devices = (await Json(await mine.GetAsync("/api/licence/devices"))).EnumerateArray().ToList();
        var own = devices.Single(d => d.GetProperty("current").GetBoolean()).GetProperty("id").GetGuid();
        var other = devices.First(d => !d.GetProperty("current").GetBoolean()).GetProperty("id").GetGuid();
        // Removing your own device gives 400, another device 204 and an unknown id 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await mine.DeleteAsync($"/api/licence/devices/{own}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await mine.DeleteAsync($"/api/licence/devices/{other}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await mine.DeleteAsync($"/api/licence/devices/{Guid.NewGuid()}")).StatusCode);

        // Every PC beyond the trial's seats is refused with the licence flag.
        HttpResponseMessage res;
        var n = 0;
        // Signs in from new device ids until one is refused or ten have been tried; the last reply
        // must be 403 with the licence flag set.
        do res = await LoginFrom($"pc-extra-{n++}"); while (res.IsSuccessStatusCode && n < 10);
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
        Assert.True((await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("licence").GetBoolean());
    }
}
