/*
 * Drives the masters and item-master endpoints over HTTP against the running server, one test per
 * master: reference lists, item groups, units, GST rates, account groups, ledgers, parties,
 * employees, pay-mode links and items. Every test takes an admin client from the shared
 * ApiFactory, creates its own rows and reads them back through the list or detail routes. Most
 * tests then check the server's refusals by their exact error text. Because one factory serves the
 * whole class, each test uses names and codes no other test uses, so the Single lookups in Row
 * still find exactly one match.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BririVex.Tests.Api;

/// <summary>The masters under /api/masters and the item master under /api/items, through the real server.</summary>
public class MastersTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// xUnit builds one ApiFactory for the whole class through IClassFixture, so rows created by
    /// one test stay visible to the others.
    /// </summary>
    private readonly ApiFactory _api;
    public MastersTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Fails the test unless the status is 2xx, putting the numeric status and raw body into the
    /// message so a server-side validation error shows in the test output; on success the body is
    /// parsed as a JsonElement for the caller.
    /// </summary>
    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Requires exactly 400 Bad Request and an "error" property equal to the given text, so any
    /// rewording of a server message breaks the matching test.
    /// </summary>
    private static async Task AssertBad(HttpResponseMessage res, string error)
    {
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal(error, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>
    /// Single throws when no element, or more than one, has the property value, so a duplicate name
    /// in a list fails the test as surely as a missing one.
    /// </summary>
    private static JsonElement Row(JsonElement rows, string prop, string value) =>
        rows.EnumerateArray().Single(r => r.GetProperty(prop).GetString() == value);

    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    [Fact]
    public async Task Reference_lists_are_created_auto_coded_edited_and_deleted_within_a_valid_group()
    {
        var c = await _api.AdminAsync();
        var groups = await c.GetFromJsonAsync<JsonElement>("/api/masters/lookup-groups");
        // The "brand" group must be among the server's lookup groups before a brand entry can be
        // posted.
        Assert.Contains(groups.EnumerateArray(), g => g.GetProperty("key").GetString() == "brand");

        // A blank code asks the server to assign one; the padded name checks that the post still
        // succeeds with surrounding spaces.
        var made = await Json(await c.PostAsJsonAsync("/api/masters/lookups", new { group = "brand", code = "", name = " Acme ", sortOrder = 0 }));
        // "001" is the first auto code, which holds only while no other brand entry exists in this
        // fixture's database.
        Assert.Equal("001", made.GetProperty("code").GetString());
        var id = Id(made);
        // An update answers 204 No Content with no body, so only the status is checked.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/lookups/{id}", new { group = "size", code = "", name = "Acme Gold", sortOrder = 2 })).StatusCode);
        // The update body said group "size" and a blank code, yet the row is found under brand and
        // still coded "001", so an edit keeps the entry's group and does not re-code it.
        var row = Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/lookups?group=brand"), "name", "Acme Gold");
        Assert.Equal("001", row.GetProperty("code").GetString());

        // Any group key outside the server's list, such as "flavour", is refused with this
        // message.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/lookups", new { group = "flavour", code = "", name = "Mint" }), "Choose a valid reference group.");
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/lookups/{id}")).StatusCode);
        // After the delete the id must be absent from the brand list altogether.
        Assert.DoesNotContain((await c.GetFromJsonAsync<JsonElement>("/api/masters/lookups?group=brand")).EnumerateArray(), r => Id(r) == id);
    }

    [Fact]
    public async Task Item_groups_form_a_tree_but_a_group_is_never_its_own_parent()
    {
        var c = await _api.AdminAsync();
        var root = Id(await Json(await c.PostAsJsonAsync("/api/masters/categories", new { name = "Grocery", sortOrder = 1 })));
        // The sub-group names the root as its parent; the list then reports that parent's name as
        // parentName.
        var sub = Id(await Json(await c.PostAsJsonAsync("/api/masters/categories", new { name = "Pulses", parentId = root, sortOrder = 1 })));
        Assert.Equal("Grocery", Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/categories"), "name", "Pulses").GetProperty("parentName").GetString());

        // Setting a group's parentId to its own id is refused.
        await AssertBad(await c.PutAsJsonAsync($"/api/masters/categories/{sub}", new { name = "Pulses", parentId = sub }), "A group cannot be its own parent.");
        // A group that still has children cannot be deleted, so the child is first renamed and
        // moved to the top level with a null parentId, then deleted, and only then is the root
        // deleted.
        await AssertBad(await c.DeleteAsync($"/api/masters/categories/{root}"), "This group has sub-groups.");
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/categories/{sub}", new { name = "Dals", parentId = (Guid?)null })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/categories/{sub}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/categories/{root}")).StatusCode);
    }

    [Fact]
    public async Task A_new_unit_is_listed_for_its_company_and_its_code_is_unique()
    {
        var c = await _api.AdminAsync();
        // The code "dz " comes back as "DZ" and the request for 5 decimal places as 3, so the
        // server trims and upper-cases unit codes and brings the decimal places down.
        var id = Id(await Json(await c.PostAsJsonAsync("/api/masters/units", new { code = "dz ", name = "Dozen", uqc = "DOZ", decimalPlaces = 5 })));
        var row = Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/units"), "code", "DZ");
        Assert.Equal(3, row.GetProperty("decimalPlaces").GetInt32());

        // The stored code "DZ" now clashes with a new unit of the same code, even under a
        // different name.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/units", new { code = "DZ", name = "Dozens", decimalPlaces = 0 }), "This unit already exists.");
        // A code of only spaces counts as missing.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/units", new { code = " ", name = "Blank", decimalPlaces = 0 }), "Code and name are required.");
        // Changing the code to "DZN" on the unit's own id is accepted before the unit is deleted.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/units/{id}", new { code = "DZN", name = "Dozen", decimalPlaces = 0 })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/units/{id}")).StatusCode);
    }

    [Fact]
    public async Task Gst_rates_are_listed_under_both_routes()
    {
        var c = await _api.AdminAsync();
        // Both spellings of the route must serve the same rate list, each checked for the "GST
        // 18%" row with an 18 percent rate.
        foreach (var route in new[] { "tax-rates", "taxrates" })
        {
            var rates = await c.GetFromJsonAsync<JsonElement>($"/api/masters/{route}");
            Assert.Equal(18m, Row(rates, "name", "GST 18%").GetProperty("gstPercent").GetDecimal());
        }
    }

    [Fact]
    public async Task Account_groups_take_their_parents_nature_and_built_in_groups_keep_their_name()
    {
        var c = await _api.AdminAsync();
        var groups = await c.GetFromJsonAsync<JsonElement>("/api/masters/account-groups");
        var indirect = Row(groups, "name", "Indirect Expenses");
        // The request asks for nature "income" under Indirect Expenses, but the list then reports
        // "Expense", so a child group takes its parent's nature and the nature in the body is
        // overridden.
        var id = Id(await Json(await c.PostAsJsonAsync("/api/masters/account-groups", new { name = "Shop Upkeep", parentId = Id(indirect), nature = "income", printOrder = 9 })));
        Assert.Equal("Expense", Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/account-groups"), "name", "Shop Upkeep").GetProperty("nature").GetString());

        // Indirect Expenses is built in, so changing its name is refused.
        await AssertBad(await c.PutAsJsonAsync($"/api/masters/account-groups/{Id(indirect)}", new { name = "Overheads", nature = "expense" }), "Built-in groups cannot be renamed.");
        // A group the user made can be renamed while keeping the same parent.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/account-groups/{id}", new { name = "Shop Repairs", parentId = Id(indirect), nature = "expense" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/account-groups/{id}")).StatusCode);
    }

    [Fact]
    public async Task Ledgers_are_kept_with_a_signed_opening_that_is_never_entered_negative()
    {
        var c = await _api.AdminAsync();
        // The ledger goes under the Bank Accounts group, looked up by name, with isBankOrCash set
        // true.
        var bankGroup = Id(Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/account-groups"), "name", "Bank Accounts"));
        var id = Id(await Json(await c.PostAsJsonAsync("/api/masters/accounts", new { name = "City Bank", groupId = bankGroup, isBankOrCash = true, opening = 1000, openingIsDebit = false })));
        var row = Row(await c.GetFromJsonAsync<JsonElement>($"/api/masters/accounts?groupId={bankGroup}"), "name", "City Bank");
        // With no code sent the server derives one from the name: "City Bank" becomes "CITY_BANK",
        // the space turned into an underscore and the letters upper-cased.
        Assert.Equal("CITY_BANK", row.GetProperty("code").GetString());
        // The side of the opening is kept as sent: false here marks the 1000 as a credit balance.
        Assert.False(row.GetProperty("openingIsDebit").GetBoolean());

        // The sign of the opening is carried only by openingIsDebit, so a negative amount is
        // refused even with a side chosen.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/accounts", new { name = "Town Bank", groupId = bankGroup, opening = -5, openingIsDebit = true }),
            "Enter the opening amount as a positive number and choose Dr / Cr.");
        // An edit can move the opening to the debit side and change its amount.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/accounts/{id}", new { name = "City Bank Ltd", groupId = bankGroup, isBankOrCash = true, opening = 10, openingIsDebit = true })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/accounts/{id}")).StatusCode);
    }

    [Fact]
    public async Task Parties_get_a_ledger_in_their_sundry_group_and_an_opening_bill()
    {
        var c = await _api.AdminAsync();
        // The next-code preview is taken before the supplier is posted without a code; the two
        // match only while no other supplier is created in between.
        var code = (await c.GetFromJsonAsync<JsonElement>("/api/masters/parties/next-code?type=Supplier")).GetProperty("code").GetString();
        var sup = await Json(await c.PostAsJsonAsync("/api/masters/parties", new { type = "supplier", name = "Kaveri Mills", mobile = "9876500001", openingBalance = 0 }));
        Assert.Equal(code, sup.GetProperty("code").GetString());
        // The GSTIN is sent in lower case, and the opening of 500 on the debit side makes the
        // customer owe that amount.
        var cus = Id(await Json(await c.PostAsJsonAsync("/api/masters/parties", new { type = "customer", name = "Ravi Stores", mobile = "9876500002", gstin = "29abcde1234f1z5", openingBalance = 500, openingIsDebit = true })));

        var detail = await c.GetFromJsonAsync<JsonElement>($"/api/masters/parties/{cus}");
        // The state code comes from the first two characters of the GSTIN, here "29".
        Assert.Equal("29", detail.GetProperty("stateCode").GetString());
        var ledgers = await c.GetFromJsonAsync<JsonElement>("/api/masters/accounts?q=Ravi");
        // Each party gets its own ledger: the customer's lands in Sundry Debtors and the
        // supplier's in Sundry Creditors, each found by ledgerId within a name search.
        Assert.Equal("Sundry Debtors", ledgers.EnumerateArray().Single(a => Id(a) == detail.GetProperty("ledgerId").GetGuid()).GetProperty("groupName").GetString());
        var supLedger = (await c.GetFromJsonAsync<JsonElement>($"/api/masters/parties/{Id(sup)}")).GetProperty("ledgerId").GetGuid();
        Assert.Equal("Sundry Creditors", (await c.GetFromJsonAsync<JsonElement>("/api/masters/accounts?q=Kaveri")).EnumerateArray().Single(a => Id(a) == supLedger).GetProperty("groupName").GetString());

        // With page set the list returns an object with items, kpi and total; stat=due keeps Ravi
        // Stores, and the due KPI equals its 500 opening.
        var page = await c.GetFromJsonAsync<JsonElement>("/api/masters/parties?type=Customer&q=Ravi&stat=due&page=1");
        Assert.Equal(cus, Id(page.GetProperty("items")[0]));
        Assert.Equal(500m, page.GetProperty("kpi").GetProperty("due").GetDecimal());
        // Setting the opening balance to 0 takes Ravi Stores out of the due filter, so the same
        // search without a type then finds no party.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/parties/{cus}", new { type = "customer", name = "Ravi Stores", openingBalance = 0, isActive = true })).StatusCode);
        page = await c.GetFromJsonAsync<JsonElement>("/api/masters/parties?q=Ravi&stat=due&page=1");
        Assert.Equal(0, page.GetProperty("total").GetInt32());

        // Without a page parameter the route returns a plain array of parties, not the paged
        // object.
        var all = await c.GetFromJsonAsync<JsonElement>("/api/masters/parties");
        Assert.Contains(all.EnumerateArray(), p => p.GetProperty("name").GetString() == "Kaveri Mills");
        Assert.Contains(all.EnumerateArray(), p => p.GetProperty("name").GetString() == "Ravi Stores");

        // A five-digit mobile fails the ten-digit check.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/parties", new { type = "customer", name = "Short", mobile = "12345" }), "Mobile must be a 10-digit Indian number.");
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/parties/{cus}")).StatusCode);
        // A deleted party keeps its code: the next one skips it, and it is refused when given.
        var deleted = detail.GetProperty("code").GetString();
        Assert.NotEqual(deleted, (await Json(await c.PostAsJsonAsync("/api/masters/parties", new { type = "customer", name = "Next Stores" }))).GetProperty("code").GetString());
        await AssertBad(await c.PostAsJsonAsync("/api/masters/parties", new { type = "customer", code = deleted, name = "Same Code" }), $"Code {deleted} is already used.");
        // The deleted party is gone from the detail route and its ledger from the account search,
        // so the delete removes both.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/masters/parties/{cus}")).StatusCode);
        Assert.DoesNotContain((await c.GetFromJsonAsync<JsonElement>("/api/masters/accounts?q=Ravi")).EnumerateArray(), a => Id(a) == detail.GetProperty("ledgerId").GetGuid());
    }

    [Fact]
    public async Task Employees_are_auto_coded_and_a_code_is_used_once()
    {
        var c = await _api.AdminAsync();
        // No code is sent, so the server assigns one; the PAN goes in lower case.
        var made = await Json(await c.PostAsJsonAsync("/api/masters/employees", new { name = "Anil", basicSalary = 15000, isSalesman = true, pan = "abcde1234f" }));
        var code = made.GetProperty("code").GetString()!;
        // Only the "E" prefix is checked, not what follows it.
        Assert.StartsWith("E", code);
        var row = Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/employees"), "code", code);
        // The PAN is stored upper-cased.
        Assert.Equal("ABCDE1234F", row.GetProperty("pan").GetString());

        // Posting the assigned code for another employee is refused, with the code named in the
        // message.
        await AssertBad(await c.PostAsJsonAsync("/api/masters/employees", new { code, name = "Sunil" }), $"Code {code} is already used.");
        // The update body carries only a name, and the server accepts it.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/masters/employees/{Id(made)}", new { name = "Anil Kumar" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/masters/employees/{Id(made)}")).StatusCode);
    }

    [Fact]
    public async Task Pay_modes_link_to_bank_ledgers_only()
    {
        var c = await _api.AdminAsync();
        var bankGroup = Id(Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/account-groups"), "name", "Bank Accounts"));
        // A bank ledger is made for the link because pay modes accept only bank or cash ledgers.
        var bank = Id(await Json(await c.PostAsJsonAsync("/api/masters/accounts", new { name = "Card Settlement Bank", groupId = bankGroup, isBankOrCash = true, opening = 0, openingIsDebit = true })));

        // Links are sent as an array of payMode and accountId pairs to one route and read back
        // from another.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync("/api/masters/paymodes/links", new[] { new { payMode = "Card", accountId = (Guid?)bank } })).StatusCode);
        var links = await c.GetFromJsonAsync<JsonElement>("/api/masters/paymode-links");
        Assert.Equal(bank, Row(links, "payMode", "Card").GetProperty("accountId").GetGuid());

        // "Cash" is not among the pay modes this route accepts, so it is refused by name.
        await AssertBad(await c.PutAsJsonAsync("/api/masters/paymodes/links", new[] { new { payMode = "Cash", accountId = (Guid?)null } }), "Unknown pay mode Cash.");
        var capital = Row(await c.GetFromJsonAsync<JsonElement>("/api/masters/accounts?q=Capital"), "name", "Capital");
        // Capital is not a bank or cash ledger, so linking Upi to it is refused.
        await AssertBad(await c.PutAsJsonAsync("/api/masters/paymodes/links", new[] { new { payMode = "Upi", accountId = (Guid?)Id(capital) } }), "Link pay modes only to bank / cash ledgers.");
    }

    [Fact]
    public async Task Items_carry_barcodes_rate_tiers_and_opening_stock()
    {
        var c = await _api.AdminAsync();
        // The code preview becomes the item's code, which also makes the later plain repost of the
        // same body a duplicate.
        var code = (await c.GetFromJsonAsync<JsonElement>("/api/items/next-code")).GetProperty("code").GetString();
        // The barcodes list the same number twice, once padded with spaces, plus an empty entry.
        var body = new
        {
            code, name = "Toor Dal 1kg", unitCode = "KG", gstPercent = 5, mrp = 160, salePrice = 150, wholesalePrice = 140, purchasePrice = 120,
            minStock = 0, reorderLevel = 0, barcodes = new[] { "8901000000011", " 8901000000011 ", "" }, rate1 = 145, openingQty = 10,
        };
        var id = Id(await Json(await c.PostAsJsonAsync("/api/items", body)));

        var item = await c.GetFromJsonAsync<JsonElement>($"/api/items/{id}");
        // Only one barcode comes back, so the server trims barcodes, drops blanks and removes
        // duplicates: three entries become one.
        Assert.Equal(["8901000000011"], item.GetProperty("barcodes").EnumerateArray().Select(b => b.GetString()));
        Assert.Equal(145m, item.GetProperty("rate1").GetDecimal());
        // The opening quantity of 10 becomes the item's stock.
        Assert.Equal(10m, item.GetProperty("stock").GetDecimal());
        Assert.Equal("KG", item.GetProperty("unitCode").GetString());

        // This body repeats an existing code, yet the error is about price, so the sale-rate check
        // against MRP runs before the duplicate-code check; 170 exceeds the MRP of 160.
        await AssertBad(await c.PostAsJsonAsync("/api/items", body with { salePrice = 170 }), "Sales rate cannot exceed MRP.");
        await AssertBad(await c.PostAsJsonAsync("/api/items", body), $"Item code {code} already exists. Use batches for multiple MRPs.");

        // The edit replaces the barcode list, sets rate1 to 0 and lowers the opening quantity from
        // 10 to 4.
        Assert.Equal(HttpStatusCode.NoContent, (await c.PutAsJsonAsync($"/api/items/{id}", body with { barcodes = new[] { "8901000000028" }, rate1 = 0, openingQty = 4 })).StatusCode);
        var page = await c.GetFromJsonAsync<JsonElement>($"/api/items?q=Toor&page=1&size=10");
        var row = page.GetProperty("items").EnumerateArray().Single(i => Id(i) == id);
        // barcodeText in the paged list shows only the new barcode, so the edit removed the old
        // one.
        Assert.Equal("8901000000028", row.GetProperty("barcodeText").GetString());
        Assert.Equal(0m, row.GetProperty("rate1").GetDecimal());
        Assert.Equal(4m, row.GetProperty("openingQty").GetDecimal());

        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/items/{id}")).StatusCode);
        // After the delete the detail route returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/items/{id}")).StatusCode);
    }

    [Fact]
    public async Task An_item_without_cess_gets_a_rate_without_cess()
    {
        var c = await _api.AdminAsync();
        // Builds two items that differ only in code and cess; a zero MRP with a sale rate of 10 is
        // accepted, so the MRP cap does not stop an item whose MRP is 0.
        object Body(string code, decimal cess) => new
        {
            code, name = "Item " + code, unitCode = "NOS", gstPercent = 40, cessPercent = cess, mrp = 0, salePrice = 10, wholesalePrice = 0, purchasePrice = 8,
            minStock = 0, reorderLevel = 0,
        };
        var withCess = Id(await Json(await c.PostAsJsonAsync("/api/items", Body("CESS-1", 15))));
        var without = Id(await Json(await c.PostAsJsonAsync("/api/items", Body("CESS-2", 0))));
        Assert.Equal(15m, (await c.GetFromJsonAsync<JsonElement>($"/api/items/{withCess}")).GetProperty("cessPercent").GetDecimal());
        var item = await c.GetFromJsonAsync<JsonElement>($"/api/items/{without}");
        // The item without cess keeps its 40 percent GST and reports cess 0 rather than the other
        // item's 15.
        Assert.Equal(40m, item.GetProperty("gstPercent").GetDecimal());
        Assert.Equal(0m, item.GetProperty("cessPercent").GetDecimal());
    }
}
