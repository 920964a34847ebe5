/*
 * Exercises the sync endpoints of a host run in Server mode, which xUnit shares across all tests
 * in this class through one fixture, so terminals one test registers stay in the database the
 * others see. Each test registers its own counter through the admin client. It then talks to the
 * server in one of two ways: with the two node headers carrying the plain key, or, in the two
 * end-to-end tests, from a second host in Terminal mode whose named "sync" client is routed in
 * memory to the server or to a handler returning HTML. The checks cover registration rules, key
 * and company checks on push and pull, a repeated push being skipped, the server refusing an
 * immediate sync, and how a counter's status records failures.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Tests.Api;

/// <summary>A store server and its billing counters.</summary>
public class SyncTests : IClassFixture<SyncTests.ServerFactory>
{
    /// <summary>The store server: the fixture's host in Server mode.</summary>
    public sealed class ServerFactory : ApiFactory
    {
        /// <summary>
        /// ApiFactory copies Settings into the host only in ConfigureWebHost, when the host is
        /// first built, so the mode has to be set here in the constructor.
        /// </summary>
        public ServerFactory() => Settings["BririVex:Mode"] = "Server";
    }

    /// <summary>
    /// The fixture caches its admin client, so first setup runs once and every test here signs in
    /// to the same company.
    /// </summary>
    private readonly ServerFactory _server;
    public SyncTests(ServerFactory server) => _server = server;

    /// <summary>
    /// On failure the assert message carries the status code and body text, which is more telling
    /// than a JSON parse error; the body is parsed only after success.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The plain key is read from the registration reply; the returned code is the one the server
    /// stored, which may differ in case from the one sent.
    /// </summary>
    private async Task<(Guid id, string code, string key)> RegisterAsync(string code)
    {
        var admin = await _server.AdminAsync();
        var r = await Json(await admin.PostAsJsonAsync("/api/sync/terminals", new { code, name = "Counter " + code, branchId = (Guid?)null }));
        return (r.GetProperty("nodeId").GetGuid(), r.GetProperty("nodeCode").GetString()!, r.GetProperty("nodeKey").GetString()!);
    }

    /// <summary>
    /// Each call makes a new client that identifies itself by the two sync headers instead of a
    /// bearer token, so a bad key on one client does not leak into another.
    /// </summary>
    private HttpClient NodeClient(Guid id, string key)
    {
        var client = _server.CreateClient();
        client.DefaultRequestHeaders.Add(SyncClient.HeaderNode, id.ToString());
        client.DefaultRequestHeaders.Add(SyncClient.HeaderKey, key);
        return client;
    }

    [Fact]
    public async Task Registering_a_counter_shows_its_key_once_and_stores_only_the_hash()
    {
        // The code sent as "r1" comes back upper-cased as "R1".
        var (id, code, key) = await RegisterAsync("r1");
        Assert.Equal("R1", code);
        using (var scope = _server.Services.CreateScope())
        {
            var node = await scope.ServiceProvider.GetRequiredService<BririVexDbContext>().Nodes.SingleAsync(n => n.Id == id);
            // The plain key must not appear inside the stored hash; the ?? "" lets the check run
            // even when the hash is null.
            Assert.DoesNotContain(key, node.SyncKeyHash ?? "");
            // The key verifies against the stored hash through the app's own PasswordHasher, so
            // the stored value is a hash of this very key.
            Assert.True(scope.ServiceProvider.GetRequiredService<BririVex.Infrastructure.Services.PasswordHasher>().Verify(key, node.SyncKeyHash));
        }
        var admin = await _server.AdminAsync();
        Assert.Contains((await Json(await admin.GetAsync("/api/sync/terminals"))).EnumerateArray(), n => n.GetProperty("code").GetString() == "R1");
        // Registering R1 again is refused with 409, and a seven-character code is refused with
        // 400.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PostAsJsonAsync("/api/sync/terminals", new { code = "R1", name = "Again" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/sync/terminals", new { code = "TOOLONG", name = "Long" })).StatusCode);
    }

    [Fact]
    public async Task Push_and_pull_need_the_node_key_apply_a_change_once_and_mark_the_counter_seen()
    {
        var (id, _, key) = await RegisterAsync("p1");
        // Both a call with no node headers and one with a wrong key are refused with 401 before
        // any change is returned.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.CreateClient().GetAsync("/api/sync/pull?since=0")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await NodeClient(id, key + "x").GetAsync("/api/sync/pull?since=0")).StatusCode);

        var node = NodeClient(id, key);
        // since=0 asks for changes from the start, and max is raised so that the first page holds
        // the setup's Company and AppUser rows that the asserts look for.
        var pull = await Json(await node.GetAsync("/api/sync/pull?since=0&max=2000"));
        var changes = pull.GetProperty("changes").EnumerateArray().ToList();
        Assert.Contains(changes, c => c.GetProperty("entityType").GetString() == "Company");
        Assert.Contains(changes, c => c.GetProperty("entityType").GetString() == "AppUser");
        // The company id taken from the pull is used as the pushed change's company, so the valid
        // pushes below fall within the node's own company.
        var company = changes.First(c => c.GetProperty("entityType").GetString() == "Company").GetProperty("entityId").GetGuid();

        var admin = await _server.AdminAsync();
        var seen = (await Json(await admin.GetAsync("/api/sync/terminals"))).EnumerateArray().Single(n => n.GetProperty("id").GetGuid() == id);
        // The pull alone was enough to set the terminal's lastSeenUtc.
        Assert.NotEqual(JsonValueKind.Null, seen.GetProperty("lastSeenUtc").ValueKind);

        var unit = Guid.NewGuid();
        // The payload is the Unit row as JSON; its CompanyId, Version and OriginNodeId match the
        // values given to the ChangeDto built next.
        var payload = JsonSerializer.Serialize(new { CompanyId = company, Code = "TRAY", Name = "Tray", Uqc = "OTH", DecimalPlaces = 0, Version = 1L, OriginNodeId = id });
        var change = new ChangeDto(Guid.NewGuid(), Guid.NewGuid(), "Unit", unit, company, null, BririVex.Domain.Sync.ChangeOp.Upsert, payload, 1, id, 1);
        // A wrong key gives 401, and so does a body naming a node other than the one in the
        // headers, so one node cannot push as another.
        Assert.Equal(HttpStatusCode.Unauthorized, (await NodeClient(id, "bad").PostAsJsonAsync("/api/sync/push", new PushRequest(id, [change]))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await node.PostAsJsonAsync("/api/sync/push", new PushRequest(Guid.NewGuid(), [change]))).StatusCode);
        // A change for a different company gives 403: the node is known, but the company is not
        // its own.
        Assert.Equal(HttpStatusCode.Forbidden, (await node.PostAsJsonAsync("/api/sync/push", new PushRequest(id, [change with { CompanyId = Guid.NewGuid() }]))).StatusCode);
        // The same change object is pushed twice; the first push applies it, and the second is
        // counted as skipped rather than applied again.
        var first = await Json(await node.PostAsJsonAsync("/api/sync/push", new PushRequest(id, [change])));
        Assert.Equal(1, first.GetProperty("applied").GetInt32());
        var again = await Json(await node.PostAsJsonAsync("/api/sync/push", new PushRequest(id, [change])));
        Assert.Equal(1, again.GetProperty("skipped").GetInt32());
        using var scope = _server.Services.CreateScope();
        // The server's Unit row now carries the name taken from the payload.
        Assert.Equal("Tray", (await scope.ServiceProvider.GetRequiredService<BririVexDbContext>().Units.SingleAsync(u => u.Id == unit)).Name);
    }

    [Fact]
    public async Task Sync_now_is_refused_on_the_server()
    {
        var admin = await _server.AdminAsync();
        // In Server mode the status reply gives the mode with a null status object, and asking for
        // an immediate sync is refused with 400.
        var status = await Json(await admin.GetAsync("/api/sync-status"));
        Assert.Equal("Server", status.GetProperty("mode").GetString());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("status").ValueKind);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/sync-status/now", null)).StatusCode);
    }

    [Fact]
    public async Task An_item_made_on_the_server_reaches_the_counter_and_a_bill_made_on_the_counter_reaches_the_server()
    {
        var admin = await _server.AdminAsync();
        // The item is created on the server with an opening stock of 10 before the counter exists,
        // so the counter's first pull brings it.
        var item = await Json(await admin.PostAsJsonAsync("/api/items", new
        {
            code = "SYNC1", name = "Synced soap", unitCode = "NOS", gstPercent = 5m, mrp = 50m, salePrice = 45m,
            wholesalePrice = 42m, purchasePrice = 30m, minStock = 0m, reorderLevel = 0m, openingQty = 10m,
        }));
        var itemId = item.GetProperty("id").GetGuid();
        var (nodeId, nodeCode, key) = await RegisterAsync("c1");

        // The counter: its own SQLite file, the registered node, its "sync" client wired to the server.
        await using var counterHost = new ApiFactory();
        // The counter runs in Terminal mode with the registered node's id, code and key; with an
        // hour-long interval, only the first cycle and the explicit sync-now calls should run
        // within the test.
        foreach (var (k, v) in new Dictionary<string, string?>
        {
            ["BririVex:Mode"] = "Terminal", ["Node:Id"] = nodeId.ToString(), ["Node:Code"] = nodeCode,
            ["Sync:ServerUrl"] = "http://server/", ["Sync:NodeKey"] = key, ["Sync:IntervalSeconds"] = "3600",
        })
            counterHost.Settings[k] = v;
        // The "sync" client's primary handler is the server's in-memory test handler, so the
        // ServerUrl host is never resolved and requests reach the fixture directly.
        var counter = counterHost.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("sync").ConfigurePrimaryHttpMessageHandler(() => _server.Server.CreateHandler())));

        // The first cycle runs as the counter starts; its company, users and masters arrive by pull.
        var sync = counter.Services.GetRequiredService<SyncClient>();
        // Polls up to 100 times at 100 ms, about 10 seconds, for the first successful cycle; if
        // the counter never comes online, the assert prints the whole status.
        for (var i = 0; i < 100 && sync.Status.LastSuccessUtc is null; i++) await Task.Delay(100);
        Assert.True(sync.Status.Online, sync.Status.ToString());

        var till = counter.CreateClient();
        // The counter ran no setup of its own, so this admin login works only because the user
        // arrived by pull.
        var login = await Json(await till.PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = ApiFactory.AdminPassword }));
        till.DefaultRequestHeaders.Authorization = new("Bearer", login.GetProperty("token").GetString());
        var found = await Json(await till.GetAsync($"/api/items/{itemId}"));
        Assert.Equal("Synced soap", found.GetProperty("name").GetString());

        // A cash bill for 2 of the synced item, with a tender of 90, which is 2 at the sale price
        // of 45; clientDocumentId is a fresh id.
        var bill = await Json(await till.PostAsJsonAsync("/api/pos/sales", new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Sales",
            lines = new[] { new { itemId, qty = 2m } },
            tenders = new[] { new { type = "Cash", amount = 90m } },
        }));
        var billId = bill.GetProperty("id").GetGuid();

        // An explicit sync pushes the bill, and pendingUploads of 0 means nothing is left queued
        // on the counter.
        var now = await Json(await till.PostAsync("/api/sync-status/now", null));
        Assert.True(now.GetProperty("online").GetBoolean(), now.ToString());
        Assert.Equal(0, now.GetProperty("pendingUploads").GetInt32());
        using (var scope = _server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
            // On the server the bill keeps the counter's node id, and its stock movements for the
            // item total 2 out.
            Assert.Equal(nodeId, (await db.SalesDocuments.SingleAsync(d => d.Id == billId)).NodeId);
            Assert.Equal(2m, (await db.StockMovements.Where(m => m.DocumentId == billId && m.ItemId == itemId).ToListAsync()).Sum(m => m.OutQty));
        }
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/pos/sales/{billId}")).StatusCode);

        // A database fault on the counter is reported in its status; the counter keeps serving.
        using (var scope = counter.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<BririVexDbContext>().Database.ExecuteSqlRawAsync("DROP TABLE SyncStates");
        // With the counter's SyncStates table dropped, sync-now still answers successfully, but
        // with online false and an error text instead of failing the request.
        var broken = await Json(await till.PostAsync("/api/sync-status/now", null));
        Assert.False(broken.GetProperty("online").GetBoolean());
        Assert.False(string.IsNullOrEmpty(broken.GetProperty("lastError").GetString()));
        // The counter still reports Terminal mode, and its stored status holds the same lastError
        // as the sync-now reply.
        var status = await Json(await till.GetAsync("/api/sync-status"));
        Assert.Equal("Terminal", status.GetProperty("mode").GetString());
        Assert.Equal(broken.GetProperty("lastError").GetString(), status.GetProperty("status").GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task A_pull_answer_that_is_not_json_is_kept_in_the_counters_status()
    {
        await using var counterHost = new ApiFactory();
        foreach (var (k, v) in new Dictionary<string, string?>
        {
            ["BririVex:Mode"] = "Terminal", ["Node:Id"] = Guid.NewGuid().ToString(), ["Node:Code"] = "G1",
            ["Sync:ServerUrl"] = "http://server/", ["Sync:NodeKey"] = "key", ["Sync:IntervalSeconds"] = "3600",
        })
            counterHost.Settings[k] = v;
        // Every sync request gets a 200 reply with an HTML body, so the pull answer cannot be read
        // as JSON.
        var counter = counterHost.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddHttpClient("sync").ConfigurePrimaryHttpMessageHandler(() => new HtmlPage())));

        var sync = counter.Services.GetRequiredService<SyncClient>();
        // Waits up to about 10 seconds for the first cycle to record an error.
        for (var i = 0; i < 100 && sync.Status.LastError is null; i++) await Task.Delay(100);
        Assert.False(sync.Status.Online);
        Assert.False(string.IsNullOrEmpty(sync.Status.LastError));
        // A manual sync against the same handler also comes back offline rather than throwing.
        Assert.False((await sync.SyncNowAsync(CancellationToken.None)).Online);
    }

    /// <summary>A proxy that answers every request with an HTML page.</summary>
    private sealed class HtmlPage : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>Gateway error</html>", System.Text.Encoding.UTF8, "text/html") });
    }
}
