using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BririVex.Tests.Api;

public class HostTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public HostTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Health_answers_anonymous_callers()
    {
        var res = await _api.CreateClient().GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
    }

    [Fact]
    public async Task Central_starts_a_store_server()
    {
        await using var central = new ApiFactory();
        central.Settings["BririVex:Mode"] = "Central";
        var status = await (await central.AdminAsync()).GetFromJsonAsync<JsonElement>("/api/sync-status");
        Assert.Equal("Server", status.GetProperty("mode").GetString());
    }

    [Fact]
    public async Task A_token_opens_what_the_role_may_view_and_nothing_else()
    {
        var admin = await _api.AdminAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/settings/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.CreateClient().GetAsync("/api/settings/users")).StatusCode);

        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        var cashier = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Cashier").GetProperty("id").GetGuid();
        (await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = "till1", fullName = "Till One", roleId = cashier, branchIds = Array.Empty<Guid>(),
            homePage = "Cashier", isActive = true, mustChangePassword = false, password = "till-pass-1",
        })).EnsureSuccessStatusCode();
        var till = await _api.LoginAsync("till1", "till-pass-1");
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/api/settings/users")).StatusCode);
    }
}
