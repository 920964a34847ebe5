/*
 * Integration tests that drive the API host through ApiFactory: the health endpoint without a
 * login, Central mode reporting a Server sync status, the split between a missing token (401) and
 * a role without permission (403), and a schema upgrade on a database that already holds rows.
 * Most tests share one class fixture host, so tests that change settings or open the database
 * directly build their own ApiFactory and dispose it with await using.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using BririVex.Infrastructure.Data;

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
        // A separate factory keeps the Mode setting out of the shared fixture, and the setting is
        // written before AdminAsync, the first call made on this factory.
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
        // The same path without any token is refused as 401, while the cashier's token below is
        // refused as 403, which separates not signed in from not allowed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _api.CreateClient().GetAsync("/api/settings/users")).StatusCode);

        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        // The role id is looked up by name because the server generates it, and First throws if no
        // role named Cashier is listed.
        var cashier = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Cashier").GetProperty("id").GetGuid();
        (await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = "till1", fullName = "Till One", roleId = cashier, branchIds = Array.Empty<Guid>(),
            homePage = "Cashier", isActive = true, mustChangePassword = false, password = "till-pass-1",
        })).EnsureSuccessStatusCode();
        var till = await _api.LoginAsync("till1", "till-pass-1");
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/api/settings/users")).StatusCode);
    }

    [Fact]
    public async Task The_upgrade_adds_new_columns_with_their_defaults_to_a_table_with_rows()
    {
        await using var api = new ApiFactory();
        // AdminAsync runs first so test.db exists in the factory folder before this separate
        // context opens it, and FirstAsync below needs at least one Units row.
        await api.AdminAsync();
        var options = new DbContextOptionsBuilder<BririVexDbContext>()
            .UseSqlite($"Data Source={Path.Combine(api.Folder, "test.db")}")
            .ReplaceService<IModelCustomizer, NewColumns>().Options;
        await using var db = new BririVexDbContext(options, new SystemRequestContext());
        await SchemaUpgrader.UpgradeAsync(db, NullLogger.Instance);
        // The query selects both new columns, so it can only run once UpgradeAsync has added them,
        // and the existing row must then carry the "pcs" default.
        var row = await db.Units.Select(u => new { Label = EF.Property<string?>(u, "Label"), Stamped = EF.Property<DateTime>(u, "Stamped") }).FirstAsync();
        Assert.Equal("pcs", row.Label);
    }

    /// <summary>The model with two new unit columns: a stamp taken from the clock and a label with a default.</summary>
    private sealed class NewColumns(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder mb, DbContext context)
        {
            base.Customize(mb, context);
            // Stamped takes its default from SQL, while Label below uses a constant value.
            mb.Entity<BririVex.Domain.Catalog.Unit>().Property<DateTime>("Stamped").HasDefaultValueSql("CURRENT_TIMESTAMP");
            mb.Entity<BririVex.Domain.Catalog.Unit>().Property<string?>("Label").HasDefaultValue("pcs");
        }
    }
}
