/*
 * Drives POS billing and the sales back office through the HTTP API: scanning, customers, posting
 * and holding bills, registers, single-document views, cancelling, returns, credit notes,
 * quotations, split tenders with loyalty points, and cash shifts. Each test creates its own items,
 * each with ten opening units priced at 105 including 5% GST, so stock read back through the scan
 * endpoint shows exactly what the test's documents moved. Ok and Error unwrap responses for the
 * assertions. UserAsync creates and logs in users of a given role, so the same calls can be
 * checked against the rights of cashiers, managers and custom roles.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BririVex.Tests.Api;

/// <summary>POS billing, the sales registers, returns, quotations and cash shifts through the real server.</summary>
public class SalesTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Fixture shared by the class. AdminAsync and LoginAsync give signed-in clients.
    /// </summary>
    private readonly ApiFactory _api;
    public SalesTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Reads the body as text before asserting, so a failing call shows its status and body. It
    /// then parses the same text into the JSON root.
    /// </summary>
    private static async Task<JsonElement> Ok(HttpResponseMessage res)
    {
        var body = await res.Content.ReadAsStringAsync();
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>
    /// Asserts the exact status and returns the text of the body's error property.
    /// </summary>
    private static async Task<string?> Error(HttpResponseMessage res, HttpStatusCode status)
    {
        Assert.Equal(status, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();
    }

    /// <summary>An item at 105 (MRP 105, 5% GST inside the price, cost 80) with ten in stock.</summary>
    private static async Task<Guid> ItemAsync(HttpClient c, string code, string? barcode = null, string? plu = null) =>
        (await Ok(await c.PostAsJsonAsync("/api/items", new
        {
            code, name = "Item " + code, unitCode = "NOS", gstPercent = 5m, mrp = 105m, salePrice = 105m,
            wholesalePrice = 0m, purchasePrice = 80m, minStock = 0m, reorderLevel = 0m, openingQty = 10m,
            barcodes = barcode is null ? null : new[] { barcode }, isWeighed = plu != null, scalePlu = plu,
        }))).GetProperty("id").GetGuid();

    /// <summary>
    /// Returns the raw response so callers can check refusals. A cash amount of 0 sends no tenders,
    /// which leaves the bill on credit or, with hold, as a draft. resumedHeldId names the held bill
    /// this sale finishes.
    /// </summary>
    private static Task<HttpResponseMessage> SellAsync(HttpClient c, Guid item, decimal qty, decimal cash,
        string? mobile = null, bool hold = false, Guid? resumedHeldId = null) =>
        c.PostAsJsonAsync("/api/pos/sales", new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Sales", customerMobile = mobile, hold, resumedHeldId,
            lines = new[] { new { itemId = item, qty } },
            tenders = cash == 0 ? Array.Empty<object>() : new object[] { new { type = "Cash", amount = cash } },
        });

    /// <summary>
    /// Reads the stock of the first candidate the scan returns for the code.
    /// </summary>
    private static async Task<decimal> StockAsync(HttpClient c, string code) =>
        (await Ok(await c.GetAsync("/api/pos/scan?code=" + code))).GetProperty("candidates")[0].GetProperty("stock").GetDecimal();

    /// <summary>
    /// Finds the role by name (First throws when none matches), creates an active user with no
    /// branch list, and signs in with the password set here. User names must differ between tests,
    /// because the fixture is shared.
    /// </summary>
    private async Task<HttpClient> UserAsync(string role, string user)
    {
        var admin = await _api.AdminAsync();
        var roles = await Ok(await admin.GetAsync("/api/settings/roles"));
        var roleId = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == role).GetProperty("id").GetGuid();
        await Ok(await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = user, fullName = user, roleId, branchIds = Array.Empty<Guid>(), homePage = "Cashier",
            isActive = true, mustChangePassword = false, password = user + "-pass-1",
        }));
        return await _api.LoginAsync(user, user + "-pass-1");
    }

    [Fact]
    public async Task Pos_scan_finds_an_item_by_barcode_code_and_scale_label_and_needs_a_code()
    {
        var c = await _api.AdminAsync();
        // The item gets a barcode and a scale PLU, so it can be found in three ways.
        var id = await ItemAsync(c, "SC1", barcode: "8900000000017", plu: "123");

        foreach (var code in new[] { "8900000000017", "SC1" })
            Assert.Equal(id, (await Ok(await c.GetAsync("/api/pos/scan?code=" + code))).GetProperty("candidates")[0].GetProperty("itemId").GetGuid());
        // 21 | PLU 00123 | 1250 g | check digit: one scan of the scale label rings 1.25 kg
        var scale = await Ok(await c.GetAsync("/api/pos/scan?code=2100123012503"));
        Assert.Equal(id, scale.GetProperty("candidates")[0].GetProperty("itemId").GetGuid());
        Assert.Equal(1.25m, scale.GetProperty("qty").GetDecimal());
        // An unknown code is still a successful call with found false; a missing code is a 400.
        Assert.False((await Ok(await c.GetAsync("/api/pos/scan?code=NOPE-1"))).GetProperty("found").GetBoolean());
        Assert.Equal(HttpStatusCode.BadRequest, (await c.GetAsync("/api/pos/scan")).StatusCode);

        // The item search matches the name "Item SC1" from the lower-case query.
        Assert.Contains((await Ok(await c.GetAsync("/api/pos/items?q=item sc1"))).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task Pos_customer_is_created_and_found_by_mobile_once()
    {
        var c = await _api.AdminAsync();
        // The mobile is stored with its space removed, as ten digits, and the lookup by those
        // digits returns the same customer.
        var made = await Ok(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "98450 11111", name = "Meena" }));
        Assert.Equal("9845011111", made.GetProperty("mobile").GetString());
        Assert.Equal(made.GetProperty("id").GetGuid(), (await Ok(await c.GetAsync("/api/pos/customer?mobile=9845011111"))).GetProperty("id").GetGuid());

        // A short mobile is a 400, a repeated mobile a 409, and an unknown mobile a 404.
        Assert.Equal("Enter a 10-digit mobile number.", await Error(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "98450", name = "Short" }), HttpStatusCode.BadRequest));
        Assert.Equal("A customer with this mobile already exists.", await Error(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "9845011111", name = "Again" }), HttpStatusCode.Conflict));
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/pos/customer?mobile=9845099999")).StatusCode);
    }

    [Fact]
    public async Task Pos_context_carries_the_shop_the_settings_and_the_rights()
    {
        // The POS context bundles the company, the settings by key and the signed-in user's
        // rights. The admin may change prices.
        var ctx = await Ok(await (await _api.AdminAsync()).GetAsync("/api/pos/context"));
        Assert.Equal("Test Traders", ctx.GetProperty("company").GetProperty("name").GetString());
        Assert.Equal("21", ctx.GetProperty("settings").GetProperty("scale.prefix").GetString());
        Assert.True(ctx.GetProperty("rights").GetProperty("priceOverride").GetBoolean());
    }

    [Fact]
    public async Task A_posted_bill_takes_stock_out_splits_gst_numbers_in_series_and_reprints()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "PB1");
        // Two at 105 (5% inside): net 210, taxable 200 and tax 10, split into 5 CGST and 5 SGST.
        // Of the 300 tendered, 90 is returned as change.
        var bill = await Ok(await SellAsync(c, id, 2, 300));
        var next = await Ok(await SellAsync(c, id, 1, 105));

        Assert.Equal("Posted", bill.GetProperty("status").GetString());
        Assert.Equal(210m, bill.GetProperty("netAmount").GetDecimal());
        Assert.Equal(200m, bill.GetProperty("taxableAmount").GetDecimal());
        Assert.Equal(5m, bill.GetProperty("cgstAmount").GetDecimal());
        Assert.Equal(5m, bill.GetProperty("sgstAmount").GetDecimal());
        Assert.Equal(90m, bill.GetProperty("changeReturned").GetDecimal());
        Assert.Equal("Cash", bill.GetProperty("tenders")[0].GetProperty("type").GetString());
        // The running number follows the last '/'. The next bill must carry the next number in the
        // same series.
        var seq = (string s) => int.Parse(s[(s.LastIndexOf('/') + 1)..]);
        Assert.Equal(seq(bill.GetProperty("number").GetString()!) + 1, seq(next.GetProperty("number").GetString()!));
        // Ten opening units less the 2 and the 1 sold leave 7.
        Assert.Equal(7m, await StockAsync(c, "PB1"));

        // A bill is fetched again by its id with the same number, as for a reprint.
        var again = await Ok(await c.GetAsync("/api/pos/sales/" + bill.GetProperty("id").GetGuid()));
        Assert.Equal(bill.GetProperty("number").GetString(), again.GetProperty("number").GetString());

        // A bill with no lines is refused with 422 before anything posts.
        Assert.Equal("Add at least one item.", await Error(await c.PostAsJsonAsync("/api/pos/sales", new
        { clientDocumentId = Guid.NewGuid(), kind = "Sales", lines = Array.Empty<object>(), tenders = Array.Empty<object>() }), HttpStatusCode.UnprocessableEntity));
        // A cashier may not change the price (no Approve on sales.pos).
        var till = await UserAsync("Cashier", "till-price");
        var edited = await till.PostAsJsonAsync("/api/pos/sales", new
        { clientDocumentId = Guid.NewGuid(), kind = "Sales", lines = new[] { new { itemId = id, qty = 1m, price = 90m } }, tenders = Array.Empty<object>() });
        // Sending a price different from the item's is refused by name for a cashier's login.
        Assert.Equal("Price change not allowed for Item PB1.", await Error(edited, HttpStatusCode.UnprocessableEntity));
    }

    [Fact]
    public async Task A_held_bill_lists_resumes_and_discards_without_touching_stock()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "HB1");
        // Holding keeps the bill as a draft with a HOLD- number, and the stock stays at 10.
        var held = await Ok(await SellAsync(c, id, 1, 0, hold: true));
        var heldId = held.GetProperty("id").GetGuid();
        Assert.Equal("Draft", held.GetProperty("status").GetString());
        Assert.StartsWith("HOLD-", held.GetProperty("number").GetString());
        Assert.Equal(10m, await StockAsync(c, "HB1"));
        Assert.Contains((await Ok(await c.GetAsync("/api/pos/held"))).EnumerateArray(), h => h.GetProperty("id").GetGuid() == heldId);
        Assert.Equal(id, (await Ok(await c.GetAsync($"/api/pos/held/{heldId}"))).GetProperty("lines")[0].GetProperty("itemId").GetGuid());

        // Finishing the held bill posts it, removes it from the held list (404 afterwards) and
        // only then takes the unit out of stock.
        var posted = await Ok(await SellAsync(c, id, 1, 105, resumedHeldId: heldId));
        Assert.Equal("Posted", posted.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/pos/held/{heldId}")).StatusCode);
        Assert.Equal(9m, await StockAsync(c, "HB1"));

        // A second held bill is made to test discarding.
        var other = (await Ok(await SellAsync(c, id, 2, 0, hold: true))).GetProperty("id").GetGuid();
        // Seeing held bills is no right to discard them.
        var role = (await Ok(await c.PostAsJsonAsync("/api/settings/roles", new { name = "Held viewer", copyFrom = (Guid?)null }))).GetProperty("id").GetGuid();
        (await c.PutAsJsonAsync($"/api/settings/roles/{role}/rights", new[] { new { screen = "sales.held-bills", view = true, create = false, edit = false, delete = false, print = false, export = false, approve = false } })).EnsureSuccessStatusCode();
        // This user's role has only the view right on held bills, so listing them works and
        // deleting them is refused.
        var viewer = await UserAsync("Held viewer", "held-viewer");
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/pos/held")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.DeleteAsync($"/api/pos/held/{other}")).StatusCode);
        // The admin discards it with 204. It then leaves the list, and a second delete finds
        // nothing.
        Assert.Equal(HttpStatusCode.NoContent, (await c.DeleteAsync($"/api/pos/held/{other}")).StatusCode);
        Assert.DoesNotContain((await Ok(await c.GetAsync("/api/pos/held"))).EnumerateArray(), h => h.GetProperty("id").GetGuid() == other);
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"/api/pos/held/{other}")).StatusCode);
    }

    [Fact]
    public async Task Registers_filter_page_and_total_bills_returns_and_quotations()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "RG1");
        await Ok(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "9845022222", name = "Register Ravi" }));
        // 105 due and 5 paid: the register shows this bill as Partial with 100 outstanding.
        var credit = await Ok(await SellAsync(c, id, 1, 5, mobile: "9845022222"));
        await Ok(await SellAsync(c, id, 2, 210));

        // The text search finds the bill by the customer's name, and only that bill.
        var found = await Ok(await c.GetAsync("/api/sales-admin/bills?q=Register Ravi"));
        var row = Assert.Single(found.EnumerateArray());
        Assert.Equal(credit.GetProperty("number").GetString(), row.GetProperty("number").GetString());
        Assert.Equal("Partial", row.GetProperty("payStatus").GetString());
        Assert.Equal(100m, row.GetProperty("outstanding").GetDecimal());
        // The credit sale is in the customer's ledger as an open bill.
        Assert.Equal(100m, (await Ok(await c.GetAsync("/api/sales-admin/customers/9845022222"))).GetProperty("previousBalance").GetDecimal());

        // One bill per page, sorted by net descending. The page's total counts the whole unpaged
        // list, its single item has the largest net, and its kpi net sums only the Posted rows.
        var page = await Ok(await c.GetAsync("/api/sales-admin/bills?page=1&size=1&sort=netAmount&desc=true"));
        var all = await Ok(await c.GetAsync("/api/sales-admin/bills"));
        Assert.Single(page.GetProperty("items").EnumerateArray());
        Assert.Equal(all.GetArrayLength(), page.GetProperty("total").GetInt32());
        Assert.Equal(all.EnumerateArray().Max(r => r.GetProperty("netAmount").GetDecimal()), page.GetProperty("items")[0].GetProperty("netAmount").GetDecimal());
        Assert.Equal(all.EnumerateArray().Where(r => r.GetProperty("status").GetString() == "Posted").Sum(r => r.GetProperty("netAmount").GetDecimal()),
            page.GetProperty("kpi").GetProperty("net").GetDecimal());
        // The pending filter includes the part-paid credit bill.
        Assert.Contains((await Ok(await c.GetAsync("/api/sales-admin/bills?pending=true"))).EnumerateArray(), r => r.GetProperty("id").GetGuid() == credit.GetProperty("id").GetGuid());

        // The return and quotation registers answer with arrays.
        Assert.Equal(JsonValueKind.Array, (await Ok(await c.GetAsync("/api/sales-admin/returns"))).ValueKind);
        Assert.Equal(JsonValueKind.Array, (await Ok(await c.GetAsync("/api/sales-admin/quotations"))).ValueKind);
        // A cashier's login may not open the bills register.
        var till = await UserAsync("Cashier", "till-register");
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/api/sales-admin/bills")).StatusCode);
    }

    [Fact]
    public async Task One_sales_document_opens_by_id_by_number_and_for_a_return_with_its_print_context()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "OD1");
        // Three at 105, so the line carries 15 of tax (3 × 5).
        var bill = await Ok(await SellAsync(c, id, 3, 315));
        var billId = bill.GetProperty("id").GetGuid();
        var number = bill.GetProperty("number").GetString()!;

        // The document view shows the status Active, the cashier's full name, the pay mode of the
        // tender, and the shop in headerTwo. An unknown id gives 404.
        var doc = await Ok(await c.GetAsync($"/api/sales-admin/documents/{billId}"));
        Assert.Equal(number, doc.GetProperty("number").GetString());
        Assert.Equal("Active", doc.GetProperty("status").GetString());
        Assert.Equal("Administrator", doc.GetProperty("cashier").GetString());
        Assert.Equal("Cash", doc.GetProperty("tenders")[0].GetProperty("payMode").GetString());
        Assert.Equal(15m, doc.GetProperty("lines")[0].GetProperty("taxAmount").GetDecimal());
        Assert.Equal("Test Traders", doc.GetProperty("headerTwo").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/sales-admin/documents/{Guid.NewGuid()}")).StatusCode);

        // The plain sequence finds the bill whose printed number ends with it.
        var seq = int.Parse(number[(number.LastIndexOf('/') + 1)..]).ToString();
        Assert.Equal(billId, (await Ok(await c.GetAsync("/api/sales-admin/by-number/" + seq))).GetProperty("id").GetGuid());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/sales-admin/by-number/NOPE")).StatusCode);

        // Return lookup takes the full printed number and gives, per line id, how much may still
        // be returned: all 3 here.
        var lookup = await Ok(await c.GetAsync("/api/sales-admin/bills/lookup?number=" + Uri.EscapeDataString(number)));
        Assert.Equal(3m, lookup.GetProperty("returnable").GetProperty(bill.GetProperty("lines")[0].GetProperty("id").GetString()!).GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/sales-admin/bills/lookup?number=NOPE")).StatusCode);

        // The print context and the shop endpoint both carry the company name.
        var print = await Ok(await c.GetAsync("/api/sales-admin/print-context"));
        Assert.Equal("Test Traders", print.GetProperty("company").GetString());
        Assert.True(print.GetProperty("showVatInBill").GetBoolean());
        Assert.Equal("Test Traders", (await Ok(await c.GetAsync("/api/sales-admin/shop"))).GetProperty("company").GetProperty("name").GetString());

        // A cancelled bill is found by number but refused.
        await Ok(await c.PostAsJsonAsync($"/api/sales-admin/documents/{billId}/cancel", new { reason = "Wrong bill" }));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await c.GetAsync("/api/sales-admin/by-number/" + seq)).StatusCode);
    }

    [Fact]
    public async Task Cancelling_reverses_stock_once_and_needs_the_right_of_the_document_kind()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "CN1");
        // Four sold leave 6 in stock. The quotation below takes no stock.
        var bill = (await Ok(await SellAsync(c, id, 4, 420))).GetProperty("id").GetGuid();
        var quote = (await Ok(await c.PostAsJsonAsync("/api/sales-admin/quotations", new
        {
            sale = new { clientDocumentId = Guid.NewGuid(), kind = "Quotation", lines = new[] { new { itemId = id, qty = 1m } }, tenders = Array.Empty<object>() },
        }))).GetProperty("id").GetGuid();

        // A manager may edit quotations but delete nothing: the quotation cancels, the bill does not.
        var manager = await UserAsync("Manager", "manager-cancel");
        Assert.Equal(HttpStatusCode.Forbidden, (await manager.PostAsJsonAsync($"/api/sales-admin/documents/{bill}/cancel", new { reason = "x" })).StatusCode);
        Assert.Equal("Cancelled", (await Ok(await manager.PostAsJsonAsync($"/api/sales-admin/documents/{quote}/cancel", new { reason = "Not needed" }))).GetProperty("status").GetString());

        Assert.Equal(6m, await StockAsync(c, "CN1"));
        // Cancelling the bill puts its 4 units back, 6 → 10.
        Assert.Equal("Cancelled", (await Ok(await c.PostAsJsonAsync($"/api/sales-admin/documents/{bill}/cancel", new { reason = "Customer left" }))).GetProperty("status").GetString());
        Assert.Equal(10m, await StockAsync(c, "CN1"));
        // A second cancel is refused, and stock stays at 10, so the reversal happens once.
        Assert.EndsWith("is already cancelled.", await Error(await c.PostAsJsonAsync($"/api/sales-admin/documents/{bill}/cancel", new { reason = "Again" }), HttpStatusCode.UnprocessableEntity));
        Assert.Equal(10m, await StockAsync(c, "CN1"));
        // The quotation is already cancelled, yet a blank reason gets the reason message, so the
        // reason is checked first.
        Assert.Equal("Enter the reason for cancelling.", await Error(await c.PostAsJsonAsync($"/api/sales-admin/documents/{quote}/cancel", new { reason = " " }), HttpStatusCode.UnprocessableEntity));
    }

    [Fact]
    public async Task A_return_against_a_bill_brings_stock_back_up_to_what_was_sold()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "RT1", barcode: "8900000000024");
        await Ok(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "9845033333", name = "Return Rani" }));
        // A customer bill of two, paid in full.
        var bill = await Ok(await SellAsync(c, id, 2, 210, mobile: "9845033333"));
        var line = bill.GetProperty("lines")[0].GetProperty("id").GetGuid();

        // The back-office scan, customer lookups and offline item search find the same item and
        // customer as the POS endpoints.
        Assert.Equal(id, (await Ok(await c.GetAsync("/api/sales-admin/scan?code=8900000000024"))).GetProperty("candidates")[0].GetProperty("itemId").GetGuid());
        Assert.Equal("Return Rani", (await Ok(await c.GetAsync("/api/sales-admin/customer?mobile=9845033333"))).GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync("/api/sales-admin/customer?mobile=9845000000")).StatusCode);
        Assert.Equal("Return Rani", (await Ok(await c.GetAsync("/api/sales-admin/customers/9845033333"))).GetProperty("name").GetString());
        Assert.Contains((await Ok(await c.GetAsync("/api/sales-admin/items-offline?q=Item RT1"))).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);

        // Builds a cash return of the given quantity against the bill line that sold the item.
        object Return(decimal qty) => new
        {
            clientDocumentId = Guid.NewGuid(), billId = bill.GetProperty("id").GetGuid(), refundMode = "Cash",
            lines = new[] { new { itemId = id, qty, sourceLineId = line } },
        };
        var till = await UserAsync("Cashier", "till-return");
        // A cashier may post a return. One unit refunds 105 and brings stock from 8 back to 9.
        var ret = await Ok(await till.PostAsJsonAsync("/api/sales-admin/returns", Return(1)));
        Assert.Equal("SalesReturn", ret.GetProperty("kind").GetString());
        Assert.Equal(105m, ret.GetProperty("netAmount").GetDecimal());
        Assert.Equal(9m, await StockAsync(c, "RT1"));
        Assert.Contains((await Ok(await c.GetAsync("/api/sales-admin/returns"))).EnumerateArray(), r => r.GetProperty("id").GetGuid() == ret.GetProperty("id").GetGuid());

        // Only 1 of the 2 sold is left to return, so 2 is refused. A quantity of 0 is refused as
        // no quantity.
        Assert.StartsWith("Item RT1: only 1 can be returned", await Error(await c.PostAsJsonAsync("/api/sales-admin/returns", Return(2)), HttpStatusCode.UnprocessableEntity));
        Assert.Equal("Enter the quantity returned for at least one item.", await Error(await c.PostAsJsonAsync("/api/sales-admin/returns", Return(0)), HttpStatusCode.UnprocessableEntity));
    }

    [Fact]
    public async Task A_return_refunded_as_a_credit_note_posts_once_and_stays_open_for_bills()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "CR1");
        var customer = (await Ok(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "9845044444", name = "Credit Chitra" }))).GetProperty("id").GetGuid();
        var bill = await Ok(await SellAsync(c, id, 2, 210, mobile: "9845044444"));
        // The return names no source line; it is refunded as a credit note and not in cash.
        await Ok(await c.PostAsJsonAsync("/api/sales-admin/returns", new
        {
            clientDocumentId = Guid.NewGuid(), billId = bill.GetProperty("id").GetGuid(), refundMode = "CreditNote",
            lines = new[] { new { itemId = id, qty = 1m } },
        }));
        Assert.Equal(9m, await StockAsync(c, "CR1"));
        var open = await Ok(await c.GetAsync($"/api/accounts/open-bills?partyId={customer}"));
        // The bill was paid in full, so the 105 credit note leaves 105 payable to the customer,
        // and the ledger balance is −105.
        Assert.Equal((105m, -105m), (open.GetProperty("payable").GetDecimal(), open.GetProperty("ledgerBalance").GetDecimal()));
    }

    [Fact]
    public async Task A_quotation_is_numbered_apart_edited_picked_and_converted_once()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "QT1", barcode: "8900000000031");
        // The quotation item search matches the code in lower case and the barcode. The one-letter
        // query "q" returns nothing.
        Assert.Contains((await Ok(await c.GetAsync("/api/sales-admin/items?q=qt1"))).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);
        Assert.Contains((await Ok(await c.GetAsync("/api/sales-admin/items?q=8900000000031"))).EnumerateArray(), i => i.GetProperty("id").GetGuid() == id);
        Assert.Empty((await Ok(await c.GetAsync("/api/sales-admin/items?q=q"))).EnumerateArray());

        // Builds a quotation of the given quantity. replacesId names the quotation this one edits.
        object Quote(decimal qty, Guid? replacesId = null) => new
        {
            sale = new { clientDocumentId = Guid.NewGuid(), kind = "Quotation", customerName = "Quote Qadir", lines = new[] { new { itemId = id, qty } }, tenders = Array.Empty<object>() },
            validUntil = "2099-12-31", terms = "Valid till stocks last", replacesId,
        };
        // A quotation gets a number of its own starting with Q and takes no stock.
        var first = await Ok(await c.PostAsJsonAsync("/api/sales-admin/quotations", Quote(2)));
        Assert.StartsWith("Q", first.GetProperty("number").GetString());
        Assert.Equal(10m, await StockAsync(c, "QT1"));
        // Posting with replacesId makes a new quotation and cancels the first, as the register
        // below shows.
        var edited = await Ok(await c.PostAsJsonAsync("/api/sales-admin/quotations", Quote(3, first.GetProperty("id").GetGuid())));
        // A replacement that fails to post leaves the quotation being edited active.
        Assert.Equal("Quantity must be greater than zero.", (await (await c.PostAsJsonAsync("/api/sales-admin/quotations", Quote(0, edited.GetProperty("id").GetGuid())))
            .Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        var quotes = (await Ok(await c.GetAsync("/api/sales-admin/quotations?q=Quote Qadir"))).EnumerateArray().ToList();
        Assert.Equal("Posted", quotes.Single(q => q.GetProperty("id").GetGuid() == edited.GetProperty("id").GetGuid()).GetProperty("status").GetString());
        Assert.Equal("Cancelled", quotes.Single(q => q.GetProperty("id").GetGuid() == first.GetProperty("id").GetGuid()).GetProperty("status").GetString());
        Assert.Equal("2099-12-31", quotes.Single(q => q.GetProperty("id").GetGuid() == edited.GetProperty("id").GetGuid()).GetProperty("validUntil").GetString());

        var quoteId = edited.GetProperty("id").GetGuid();
        // The conversion pays the 315 of three units in cash; each call sends a new client id.
        var convert = () => c.PostAsJsonAsync($"/api/sales-admin/quotations/{quoteId}/convert",
            new { clientDocumentId = Guid.NewGuid(), tenders = new[] { new { type = "Cash", amount = 315m } } });
        // The invoice refers to the quotation's number and takes 3 units out of stock, 10 → 7. A
        // second conversion is refused.
        var invoice = await Ok(await convert());
        Assert.Equal("Sales", invoice.GetProperty("kind").GetString());
        Assert.Equal(edited.GetProperty("number").GetString(), invoice.GetProperty("referenceNumber").GetString());
        Assert.Equal(7m, await StockAsync(c, "QT1"));
        Assert.Contains("is already converted to invoice", await Error(await convert(), HttpStatusCode.UnprocessableEntity));
        // A quotation post without a sale is a 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/sales-admin/quotations", new { terms = "no sale" })).StatusCode);
    }

    [Fact]
    public async Task Two_cash_tenders_give_change_once_lines_of_one_item_share_its_stock_and_points_tenders_take_points()
    {
        var c = await _api.AdminAsync();
        var id = await ItemAsync(c, "TS1");
        // Builds a sale for the points customer with one line of the item per quantity.
        object Sale(decimal[] qtys, params object[] tenders) => new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Sales", customerMobile = "9845055555",
            lines = qtys.Select(qty => new { itemId = id, qty }).ToArray(), tenders,
        };
        await Ok(await c.PostAsJsonAsync("/api/pos/customers", new { mobile = "9845055555", name = "Points Padma" }));
        (await c.PutAsJsonAsync("/api/settings/variables", new { values = new Dictionary<string, string> { ["stock.blockNegative"] = "true", ["loyalty.pointValue"] = "0" } })).EnsureSuccessStatusCode();

        // 210 paid with cash 100 + cash 200: 90 change, taken off the cash once.
        var bill = await Ok(await c.PostAsJsonAsync("/api/pos/sales", Sale([2m], new { type = "Cash", amount = 100m }, new { type = "Cash", amount = 200m })));
        Assert.Equal(90m, bill.GetProperty("changeReturned").GetDecimal());

        // Two lines of 5 against the 8 left.
        Assert.Equal("Item TS1: only 8 in stock.", await Error(await c.PostAsJsonAsync("/api/pos/sales",
            Sale([5m, 5m], new { type = "Cash", amount = 1050m })), HttpStatusCode.UnprocessableEntity));
        Assert.Equal(8m, await StockAsync(c, "TS1"));

        // 2 points earned so far; with no point value set, a points tender of 2 takes 2 points.
        Assert.Equal(2m, (await Ok(await c.GetAsync("/api/pos/customer?mobile=9845055555"))).GetProperty("loyaltyPoints").GetDecimal());
        // 2 points and 103 in cash pay the 105. The balance goes 2 − 2 = 0, and the bill's own
        // earning brings it to 1.
        await Ok(await c.PostAsJsonAsync("/api/pos/sales", Sale([1m], new { type = "LoyaltyPoints", amount = 2m }, new { type = "Cash", amount = 103m })));
        Assert.Equal(1m, (await Ok(await c.GetAsync("/api/pos/customer?mobile=9845055555"))).GetProperty("loyaltyPoints").GetDecimal());
    }

    [Fact]
    public async Task A_cash_shift_opens_counts_sales_less_refunds_and_closes_on_known_denominations()
    {
        // The shift belongs to a cashier's login, so only that cashier's documents count toward
        // it.
        var c = await UserAsync("Cashier", "till-shift");
        Assert.Contains((await Ok(await c.GetAsync("/api/cash-sessions/denominations"))).EnumerateArray(), d => d.GetProperty("key").GetString() == "c10");
        // With no open shift, current returns JSON null. A negative opening float is refused.
        Assert.Equal(JsonValueKind.Null, (await Ok(await c.GetAsync("/api/cash-sessions/current"))).ValueKind);
        Assert.Equal("Opening cash cannot be negative.", await Error(await c.PostAsJsonAsync("/api/cash-sessions/open", new { openingFloat = -1m }), HttpStatusCode.UnprocessableEntity));
        var shift = (await Ok(await c.PostAsJsonAsync("/api/cash-sessions/open", new { openingFloat = 500m }))).GetProperty("session").GetProperty("id").GetGuid();
        Assert.Equal(shift, (await Ok(await c.GetAsync("/api/cash-sessions/current"))).GetProperty("session").GetProperty("id").GetGuid());

        var admin = await _api.AdminAsync();
        var id = await ItemAsync(admin, "CS1");
        // 210 paid with cash 100 + cash 200: 90 change.
        var bill = await Ok(await c.PostAsJsonAsync("/api/pos/sales", new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Sales", lines = new[] { new { itemId = id, qty = 2m } },
            tenders = new[] { new { type = "Cash", amount = 100m }, new { type = "Cash", amount = 200m } },
        }));
        await Ok(await c.PostAsJsonAsync("/api/sales-admin/returns", new
        {
            clientDocumentId = Guid.NewGuid(), billId = bill.GetProperty("id").GetGuid(), refundMode = "Cash",
            lines = new[] { new { itemId = id, qty = 1m } },
        }));
        // 500 float + 210 cash kept on the bill − 105 refunded; the cash tenders total what was kept.
        var summary = (await Ok(await c.GetAsync($"/api/cash-sessions/{shift}"))).GetProperty("summary");
        // Expected cash is 500 + 210 − 105 = 605. The cash tender total is the 210 kept, not the
        // 300 handed over.
        Assert.Equal(605m, summary.GetProperty("expectedCash").GetDecimal());
        Assert.Equal(210m, summary.GetProperty("tenders").EnumerateArray().Single(t => t.GetProperty("type").GetString() == "Cash").GetProperty("amount").GetDecimal());

        // A key that is not a known denomination is refused by name.
        Assert.Equal("Unknown denomination '3000'.", await Error(await c.PostAsJsonAsync($"/api/cash-sessions/{shift}/close",
            new { denominations = new Dictionary<string, int> { ["3000"] = 1 } }), HttpStatusCode.UnprocessableEntity));
        // One 500 and one 100 count 600, so the difference is 600 − 605 = −5.
        var closed = await Ok(await c.PostAsJsonAsync($"/api/cash-sessions/{shift}/close",
            new { denominations = new Dictionary<string, int> { ["500"] = 1, ["100"] = 1 } }));
        Assert.Equal("Closed", closed.GetProperty("session").GetProperty("status").GetString());
        Assert.Equal(600m, closed.GetProperty("session").GetProperty("countedCash").GetDecimal());
        Assert.Equal(-5m, closed.GetProperty("session").GetProperty("difference").GetDecimal());
        // A closed shift cannot be closed again.
        Assert.Equal("This shift is already closed.", await Error(await c.PostAsJsonAsync($"/api/cash-sessions/{shift}/close", new { denominations = new Dictionary<string, int>() }), HttpStatusCode.UnprocessableEntity));

        // The history lists the shift as Closed, and an unknown shift id gives 404.
        var history = await Ok(await c.GetAsync("/api/cash-sessions?page=1"));
        Assert.Contains(history.GetProperty("items").EnumerateArray(), s => s.GetProperty("id").GetGuid() == shift && s.GetProperty("status").GetString() == "Closed");
        Assert.Equal(HttpStatusCode.NotFound, (await c.GetAsync($"/api/cash-sessions/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task A_resumed_held_bill_is_not_counted_as_a_cancelled_bill_of_the_shift()
    {
        var c = await UserAsync("Cashier", "till-held");
        await Ok(await c.PostAsJsonAsync("/api/cash-sessions/open", new { openingFloat = 0m }));
        var id = await ItemAsync(await _api.AdminAsync(), "CS2");
        // The held draft is resumed by a posted sale in the same shift.
        var held = (await Ok(await SellAsync(c, id, 1, 0, hold: true))).GetProperty("id").GetGuid();
        await Ok(await SellAsync(c, id, 1, 105, resumedHeldId: held));
        // The shift summary counts no cancelled bills, so the draft that was resumed is not
        // counted as cancelled.
        Assert.Equal(0, (await Ok(await c.GetAsync("/api/cash-sessions/current"))).GetProperty("summary").GetProperty("cancelledBills").GetInt32());
    }
}
