/*
 * Each test posts one kind of stock document with the helpers below, then checks the resulting
 * stock, the list and single views, and cancellation, along with the refusals, which are matched
 * by status code and a fragment of the message. All tests share one ApiFactory, and Code gives
 * every item a fresh code, so data from one test does not clash with another.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BririVex.Tests.Api;

/// <summary>
/// Stock adjustment, goods inward / issue / damage, branch transfers, bills of materials,
/// production and repacking, each through the real server. After every posting the item master
/// (cached StockBalance), the stores lookup (sum of movements) and the POS scan must agree.
/// </summary>
public class InventoryTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public InventoryTests(ApiFactory api) => _api = api;

    /// <summary>
    /// "T" plus the first eight hex digits of a new Guid in upper case, for example "T3FA9C21B", so
    /// the code is nine characters long.
    /// </summary>
    private static string Code() => "T" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    /// <summary>
    /// Creates an item with zero GST whose opening quantity becomes its starting stock and whose
    /// cost sets the purchase price, which the cost checks below rely on, then returns the id from
    /// the response.
    /// </summary>
    private static async Task<Guid> ItemAsync(HttpClient c, string code, decimal opening, decimal cost = 10m)
    {
        var res = await c.PostAsJsonAsync("/api/items", new
        {
            code, name = "Item " + code, unitCode = "NOS", gstPercent = 0m, mrp = 100m, salePrice = 90m,
            wholesalePrice = 0m, purchasePrice = cost, minStock = 0m, reorderLevel = 0m, openingQty = opening,
            allowNegativeStock = false,
        });
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>The stock the item master, the stores lookup and the POS scan show all equal <paramref name="expected"/>.</summary>
    private static async Task AssertStockAsync(HttpClient c, Guid id, string code, decimal expected)
    {
        var master = await c.GetFromJsonAsync<JsonElement>($"/api/items/{id}");
        var moved = await c.GetFromJsonAsync<JsonElement>($"/api/stores/item/{id}");
        var scan = await c.GetFromJsonAsync<JsonElement>($"/api/pos/scan?code={code}");
        Assert.Equal(expected, master.GetProperty("stock").GetDecimal());
        Assert.Equal(expected, moved.GetProperty("stock").GetDecimal());
        // Takes the first scan candidate, which assumes the unique code matches only its own item.
        Assert.Equal(expected, scan.GetProperty("candidates")[0].GetProperty("stock").GetDecimal());
    }

    /// <summary>
    /// Puts the response body into the assertion message, so a failed call shows the server's own
    /// error text.
    /// </summary>
    private static async Task<JsonElement> OkJsonAsync(Task<HttpResponseMessage> call)
    {
        var res = await call;
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Checks the message with a substring match, so a short fragment such as "in stock" is enough.
    /// </summary>
    private static async Task AssertFailsAsync(Task<HttpResponseMessage> call, HttpStatusCode code, string text)
    {
        var res = await call;
        Assert.Equal(code, res.StatusCode);
        Assert.Contains(text, await res.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Stock_adjustment_lists_scans_posts_and_cancels()
    {
        var c = await _api.AdminAsync();
        var code = Code();
        var id = await ItemAsync(c, code, 10);
        Assert.Contains(code, await c.GetStringAsync($"/api/stock-adjustments/items?q={code}"));
        Assert.Equal(10m, (await c.GetFromJsonAsync<JsonElement>($"/api/stock-adjustments/scan?code={code}"))
            .GetProperty("candidates")[0].GetProperty("stock").GetDecimal());

        // An adjustment of -2 takes the opening stock of 10 down to 8.
        var doc = await OkJsonAsync(c.PostAsJsonAsync("/api/stock-adjustments", new
        {
            clientDocumentId = Guid.NewGuid(), reason = "Damage", lines = new[] { new { itemId = id, qty = -2m } },
            physicalCount = false, remarks = "broken jars",
        }));
        var adj = doc.GetProperty("id").GetGuid();
        await AssertStockAsync(c, id, code, 8);
        var list = await c.GetFromJsonAsync<JsonElement>("/api/stock-adjustments?page=1");
        Assert.Contains(list.GetProperty("items").EnumerateArray(), r => r.GetProperty("id").GetGuid() == adj);
        var view = await c.GetFromJsonAsync<JsonElement>($"/api/stock-adjustments/{adj}");
        Assert.Equal(-2m, view.GetProperty("lines")[0].GetProperty("differenceQty").GetDecimal());

        // A physical count books the difference to the counted quantity.
        await OkJsonAsync(c.PostAsJsonAsync("/api/stock-adjustments", new
        {
            clientDocumentId = Guid.NewGuid(), reason = "PhysicalCount", physicalCount = true,
            lines = new[] { new { itemId = id, physicalQty = 11m } },
        }));
        // With stock at 8, a count of 11 books +3.
        await AssertStockAsync(c, id, code, 11);

        // An empty reason is refused before anything is reversed.
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stock-adjustments/{adj}/cancel", new { reason = "" }),
            HttpStatusCode.UnprocessableEntity, "Enter the reason for cancelling.");
        Assert.Equal("Cancelled", (await OkJsonAsync(c.PostAsJsonAsync($"/api/stock-adjustments/{adj}/cancel",
            new { reason = "counted wrong" }))).GetProperty("status").GetString());
        // Cancelling the first adjustment reverses its -2, so 11 becomes 13.
        await AssertStockAsync(c, id, code, 13);
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stock-adjustments/{adj}/cancel", new { reason = "again" }),
            HttpStatusCode.UnprocessableEntity, "already cancelled");
    }

    [Fact]
    public async Task Stock_adjustment_refuses_empty_and_repeated_lines()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, Code(), 5);
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stock-adjustments", new
        {
            clientDocumentId = Guid.NewGuid(), reason = "Damage", lines = Array.Empty<object>(),
        }), HttpStatusCode.UnprocessableEntity, "Add at least one item.");
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stock-adjustments", new
        {
            clientDocumentId = Guid.NewGuid(), reason = "Damage",
            lines = new[] { new { itemId = id, qty = -1m }, new { itemId = id, qty = -2m } },
        }), HttpStatusCode.UnprocessableEntity, "An item is entered twice");
        // A batch id that was never created is refused like a deleted batch.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stock-adjustments", new
        {
            clientDocumentId = Guid.NewGuid(), reason = "Damage", lines = new[] { new { itemId = id, batchId = Guid.NewGuid(), qty = -1m } },
        }), HttpStatusCode.UnprocessableEntity, "batch on the adjustment no longer exists");
    }

    [Fact]
    public async Task Goods_inward_and_damage_post_list_view_and_cancel()
    {
        var c = await _api.AdminAsync();
        var code = Code();
        var id = await ItemAsync(c, code, 10);

        // Inward of 5 onto the opening 10 gives 15.
        var inward = (await OkJsonAsync(c.PostAsJsonAsync("/api/stores/inward", new
        {
            lines = new[] { new { itemId = id, qty = 5m } }, remarks = "from godown",
        }))).GetProperty("id").GetGuid();
        await AssertStockAsync(c, id, code, 15);
        Assert.Contains(await c.GetFromJsonAsync<JsonElement[]>("/api/stores/inward"), r => r.GetProperty("id").GetGuid() == inward);
        Assert.Equal(5m, (await c.GetFromJsonAsync<JsonElement>($"/api/stores/inward/{inward}")).GetProperty("doc").GetProperty("totalQty").GetDecimal());

        var damage = await OkJsonAsync(c.PostAsJsonAsync("/api/stores/damage", new
        {
            lines = new[] { new { itemId = id, qty = 2m, reason = "expired" } }, reason = "Damage",
        }));
        // 2 units at the default cost of 10 give a value of 20, and stock falls from 15 to 13.
        Assert.Equal(20m, damage.GetProperty("totalValue").GetDecimal());
        var damageId = damage.GetProperty("id").GetGuid();
        await AssertStockAsync(c, id, code, 13);
        var row = (await c.GetFromJsonAsync<JsonElement[]>("/api/stores/damage")).Single(r => r.GetProperty("id").GetGuid() == damageId);
        // The line reason "expired" puts the 2 units into the expiry quantity even though the
        // document reason is Damage.
        Assert.Equal(2m, row.GetProperty("expiryQty").GetDecimal());

        // The document reason has to be Damage or Expiry, so "broken" is refused.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/damage", new { lines = new[] { new { itemId = id, qty = 1m } }, reason = "broken" }),
            HttpStatusCode.UnprocessableEntity, "Choose Damage or Expiry");
        // An issue of 999 is refused because only 13 are in stock.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/issues", new { lines = new[] { new { itemId = id, qty = 999m } } }),
            HttpStatusCode.UnprocessableEntity, "in stock");
        // A damage id sent to the inward cancel route is not found, so each route looks up only
        // its own kind of entry.
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stores/inward/{damageId}/cancel", new { reason = "x" }),
            HttpStatusCode.NotFound, "Entry not found.");

        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/stores/damage/{damageId}/cancel", new { reason = "found" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/stores/inward/{inward}/cancel", new { reason = "typo" })).StatusCode);
        // Cancelling both reverses them: 13 + 2 - 5 = 10.
        await AssertStockAsync(c, id, code, 10);
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stores/inward/{inward}/cancel", new { reason = "again" }),
            HttpStatusCode.UnprocessableEntity, "already cancelled");
    }

    [Fact]
    public async Task An_issue_to_another_branch_is_received_there_once()
    {
        var c = await _api.AdminAsync();
        var code = Code();
        var id = await ItemAsync(c, code, 10);
        // The branch code is the last six characters of the item code, which keeps it unique
        // within the shared fixture.
        var branch = (await OkJsonAsync(c.PostAsJsonAsync("/api/company/branches", new
        {
            code = code[^6..], name = "Branch " + code, address = (object?)null, phone = (string?)null,
            gstin = (string?)null, isHeadOffice = false,
        }))).GetProperty("id").GetGuid();
        // Signing in with branchId gives a token for the new branch, and the other client uses it,
        // so its stock readings are for that branch.
        var login = await OkJsonAsync(_api.CreateClient().PostAsJsonAsync("/api/auth/login",
            new { userName = "admin", password = ApiFactory.AdminPassword, branchId = branch }));
        var other = _api.CreateClient();
        other.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());

        // A random branch id is refused before any stock moves.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/issues", new { lines = new[] { new { itemId = id, qty = 1m } }, toBranchId = Guid.NewGuid() }),
            HttpStatusCode.UnprocessableEntity, "receiving branch does not exist");
        var sent = (await OkJsonAsync(c.PostAsJsonAsync("/api/stores/issues", new
        {
            lines = new[] { new { itemId = id, qty = 3m } }, toBranchId = branch, remarks = "to Kochi",
        }))).GetProperty("id").GetGuid();
        var cancelled = (await OkJsonAsync(c.PostAsJsonAsync("/api/stores/issues", new
        {
            lines = new[] { new { itemId = id, qty = 1m } }, toBranchId = branch,
        }))).GetProperty("id").GetGuid();
        // Two issues of 3 and 1 take 10 down to 6, and cancelling the issue of 1 brings stock back
        // to 7.
        await AssertStockAsync(c, id, code, 6);
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/stores/issues/{cancelled}/cancel", new { reason = "not needed" })).StatusCode);
        await AssertStockAsync(c, id, code, 7);

        var pending = await other.GetFromJsonAsync<JsonElement[]>("/api/stores/transfers/pending");
        // Only the issue of 3 waits at the receiving branch, because the cancelled issue does not
        // appear.
        var transfer = Assert.Single(pending);
        Assert.Equal(3m, transfer.GetProperty("totalQty").GetDecimal());
        var tid = transfer.GetProperty("id").GetGuid();
        // A receipt dated before the dispatch is refused.
        await AssertFailsAsync(other.PostAsJsonAsync($"/api/stores/transfers/{tid}/receive", new { date = "2000-01-01" }),
            HttpStatusCode.UnprocessableEntity, "before the dispatch date");
        var inward = (await OkJsonAsync(other.PostAsJsonAsync($"/api/stores/transfers/{tid}/receive", new { remarks = "checked in" })))
            .GetProperty("id").GetGuid();
        // The receiving branch now holds 3, while the sending branch still shows 7.
        await AssertStockAsync(other, id, code, 3);
        Assert.Contains(await other.GetFromJsonAsync<JsonElement[]>("/api/stores/inward"), r => r.GetProperty("id").GetGuid() == inward);
        Assert.Empty(await other.GetFromJsonAsync<JsonElement[]>("/api/stores/transfers/pending"));
        await AssertFailsAsync(other.PostAsJsonAsync($"/api/stores/transfers/{tid}/receive", new { }),
            HttpStatusCode.UnprocessableEntity, "already been received");
        // Once the issue has been received, the sender can no longer cancel it.
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stores/issues/{sent}/cancel", new { reason = "late" }),
            HttpStatusCode.UnprocessableEntity, "already received");
        Assert.Equal("Received", (await c.GetFromJsonAsync<JsonElement[]>("/api/stores/issues"))
            .Single(r => r.GetProperty("id").GetGuid() == sent).GetProperty("transferState").GetString());

        // Once part of the received stock is gone, the receipt can no longer be cancelled.
        await OkJsonAsync(other.PostAsJsonAsync("/api/stores/damage", new { lines = new[] { new { itemId = id, qty = 2m } }, reason = "Damage" }));
        // Damage of 2 leaves 1 of the 3 received, so reversing the receipt would take stock below
        // zero and is refused.
        await AssertFailsAsync(other.PostAsJsonAsync($"/api/stores/inward/{inward}/cancel", new { reason = "wrong" }),
            HttpStatusCode.UnprocessableEntity, "only 1 in stock");
        await AssertStockAsync(other, id, code, 1);
    }

    [Fact]
    public async Task Bill_of_materials_is_saved_read_and_deleted()
    {
        var c = await _api.AdminAsync();
        var fg = await ItemAsync(c, Code(), 0);
        var raw = await ItemAsync(c, Code(), 0);
        // Listing an item as its own component is refused with 400, not 422.
        await AssertFailsAsync(c.PutAsJsonAsync($"/api/stores/bom/{fg}", new { outputQty = 1m, components = new[] { new { itemId = fg, qty = 1m } } }),
            HttpStatusCode.BadRequest, "cannot be its own component");
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/stores/bom/{fg}", new
        {
            outputQty = 2m, components = new[] { new { itemId = raw, qty = 0.5m } },
        })).StatusCode);
        var bom = await c.GetFromJsonAsync<JsonElement>($"/api/stores/bom/{fg}");
        // 0.5 of raw for an output of 2 gives 0.25 per finished unit.
        Assert.Equal(0.25m, bom.GetProperty("components")[0].GetProperty("baseQtyPerUnit").GetDecimal());
        Assert.Contains(await c.GetFromJsonAsync<JsonElement[]>("/api/stores/bom"), r => r.GetProperty("finishedItemId").GetGuid() == fg);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/stores/bom/{fg}")).StatusCode);
        // A second delete finds nothing and answers 404.
        await AssertFailsAsync(c.DeleteAsync($"/api/stores/bom/{fg}"), HttpStatusCode.NotFound, "BOM not found.");
    }

    [Fact]
    public async Task Production_takes_components_out_and_puts_finished_goods_in()
    {
        var c = await _api.AdminAsync();
        var (fgCode, rawCode) = (Code(), Code());
        var fg = await ItemAsync(c, fgCode, 0);
        var raw = await ItemAsync(c, rawCode, 10, 4m);
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/production", new { finishedItemId = fg, qty = 0m, lines = new[] { new { itemId = raw, qty = 1m } } }),
            HttpStatusCode.UnprocessableEntity, "Enter the quantity produced.");

        // 2.5 raw at cost 4 makes 10, plus other cost 2 makes 12, and 12 / 4 units = 3 per unit,
        // while raw falls from 10 to 7.5.
        var made = await OkJsonAsync(c.PostAsJsonAsync("/api/stores/production", new
        {
            finishedItemId = fg, qty = 4m, lines = new[] { new { itemId = raw, qty = 2.5m } }, otherCost = 2m,
        }));
        Assert.Equal(3m, made.GetProperty("unitCost").GetDecimal());
        var id = made.GetProperty("id").GetGuid();
        await AssertStockAsync(c, raw, rawCode, 7.5m);
        await AssertStockAsync(c, fg, fgCode, 4);
        Assert.Contains(await c.GetFromJsonAsync<JsonElement[]>("/api/stores/production"), r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal(fg, (await c.GetFromJsonAsync<JsonElement>($"/api/stores/production/{id}")).GetProperty("doc").GetProperty("finishedItemId").GetGuid());

        // Cancelling returns raw to 10 and finished goods to 0.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/stores/production/{id}/cancel", new { reason = "spoilt" })).StatusCode);
        await AssertStockAsync(c, raw, rawCode, 10);
        await AssertStockAsync(c, fg, fgCode, 0);
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stores/production/{id}/cancel", new { reason = "again" }),
            HttpStatusCode.UnprocessableEntity, "already cancelled");
    }

    [Fact]
    public async Task Repack_fills_packs_from_bulk_keeps_labels_and_cancels_once()
    {
        var c = await _api.AdminAsync();
        var bulkCode = Code();
        var bulk = await ItemAsync(c, bulkCode, 10, 100m);
        // A pack size of 0 is refused with 400 before any pack item is created.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/repack/pack-item", new { bulkItemId = bulk, name = "Pack " + bulkCode, packSize = 0m }),
            HttpStatusCode.BadRequest, "Enter the pack size");
        var pack = await OkJsonAsync(c.PostAsJsonAsync("/api/stores/repack/pack-item", new
        {
            bulkItemId = bulk, name = "Pack " + bulkCode, packSize = 0.5m, mrp = 80m, salePrice = 75m,
        }));
        // The server generates the pack item's code, so it is read back for the scan check.
        var (packId, packCode) = (pack.GetProperty("id").GetGuid(), pack.GetProperty("code").GetString()!);
        Assert.Contains(await c.GetFromJsonAsync<JsonElement[]>($"/api/stores/repack/packs/{bulk}"), r => r.GetProperty("id").GetGuid() == packId);

        // 2.5 packs is not a whole number of packs, so the repack is refused.
        await AssertFailsAsync(c.PostAsJsonAsync("/api/stores/repack", new { bulkItemId = bulk, lines = new[] { new { itemId = packId, packSize = 0.5m, qty = 2.5m } } }),
            HttpStatusCode.UnprocessableEntity, "Number of packs must be a whole number.");
        var id = (await OkJsonAsync(c.PostAsJsonAsync("/api/stores/repack", new
        {
            bulkItemId = bulk, bulkQty = 5.5m, packingCost = 20m, lines = new[] { new { itemId = packId, packSize = 0.5m, qty = 10m } },
        }))).GetProperty("id").GetGuid();
        // 5.5 bulk is used from 10, which leaves 4.5, and 10 packs of 0.5 hold 5, so 0.5 is
        // recorded as wastage.
        await AssertStockAsync(c, bulk, bulkCode, 4.5m);
        await AssertStockAsync(c, packId, packCode, 10);
        Assert.Equal(0.5m, (await c.GetFromJsonAsync<JsonElement>($"/api/stores/repack/{id}")).GetProperty("wastageQty").GetDecimal());
        Assert.Contains(await c.GetFromJsonAsync<JsonElement[]>("/api/stores/repack"), r => r.GetProperty("id").GetGuid() == id);
        var line = (await c.GetFromJsonAsync<JsonElement[]>($"/api/stores/repack/lines?itemId={packId}")).Single();
        // 5.5 × 100 = 550, plus packing cost 20 makes 570, and 570 / 10 packs = 57 per pack.
        Assert.Equal(57m, line.GetProperty("unitCost").GetDecimal());

        var lineId = line.GetProperty("id").GetGuid();
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync("/api/stores/repack/labels/printed", new { lines = new[] { new { lineId, count = 4m } } })).StatusCode);
        // 4 of the 10 pack labels have been printed, so 6 are still pending.
        Assert.Equal(6m, (await c.GetFromJsonAsync<JsonElement[]>($"/api/stores/repack/{id}/labels")).Single().GetProperty("pending").GetDecimal());

        // Cancelling puts bulk back to 10 and packs to 0, and the pack's repack lines no longer
        // appear.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PostAsJsonAsync($"/api/stores/repack/{id}/cancel", new { reason = "wrong bulk" })).StatusCode);
        await AssertStockAsync(c, bulk, bulkCode, 10);
        await AssertStockAsync(c, packId, packCode, 0);
        await AssertFailsAsync(c.PostAsJsonAsync($"/api/stores/repack/{id}/cancel", new { reason = "again" }),
            HttpStatusCode.UnprocessableEntity, "This repack is already cancelled.");
        Assert.Empty(await c.GetFromJsonAsync<JsonElement[]>($"/api/stores/repack/lines?itemId={packId}"));
    }
}
