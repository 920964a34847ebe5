/*
 * Exercises the purchase module over HTTP: the entry form's context and lookups, posting and
 * editing bills, orders and returns, the register with its access rule, and barcode-label
 * printing. Each test creates its own suppliers through the party master and items through the
 * item master, using unique codes. It then posts documents built by Doc, whose single line always
 * carries 5% GST, an MRP of 60 and a sale rate of 55. Results are read back from the document,
 * item history, defaults and label routes, with stock checked through the location stock in an
 * item's history. Failures are matched by status code and the server's "error" text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BririVex.Domain.Parties;

namespace BririVex.Tests.Api;

/// <summary>
/// Purchase entry, orders, returns, the register and barcode labels through /api/purchase.
/// Parties go through POST /api/masters/parties and items through POST /api/items.
/// </summary>
public class PurchaseTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// One ApiFactory serves all tests in the class, so party and item codes differ per test to
    /// keep rows from colliding.
    /// </summary>
    private readonly ApiFactory _api;
    public PurchaseTests(ApiFactory api) => _api = api;

    /// <summary>
    /// The local date as yyyy-MM-dd serves as both ends of the from/to filters, so documents posted
    /// during the test fall inside the range.
    /// </summary>
    private static readonly string Today = DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd");

    /// <summary>A party made on the masters screen; a supplier in Maharashtra (27) against the company's Karnataka (29).</summary>
    private async Task<Guid> PartyAsync(string code, PartyType type, string stateCode = "27")
    {
        // The GSTIN begins with the state code, which decides whether the supplier is inter-state,
        // and credit days of 30 are read back on the supplier header; the name, "Party " plus the
        // code, is what vouchers and label lines show.
        var res = await (await _api.AdminAsync()).PostAsJsonAsync("/api/masters/parties", new
        {
            type = type.ToString(), code, name = "Party " + code, gstin = stateCode + "ABCDE1234F1Z5", creditDays = 30,
        });
        return (await OkJson(res)).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Every item uses unit NOS, 5% GST, MRP 60 and sale rate 55, matching what Doc puts on each
    /// line; its only barcode is "BC" plus the code, which the scan and label tests look up.
    /// </summary>
    private static async Task<Guid> ItemAsync(HttpClient admin, string code, bool batches = false)
    {
        var res = await admin.PostAsJsonAsync("/api/items", new
        {
            code, name = "Item " + code, unitCode = "NOS", gstPercent = 5m, mrp = 60m, salePrice = 55m,
            wholesalePrice = 0m, purchasePrice = 40m, minStock = 0m, reorderLevel = 0m,
            trackBatches = batches, barcodes = new[] { "BC" + code },
        });
        // Fails by throwing rather than through an assertion, so a rejected item stops the test
        // before any purchase is posted.
        res.EnsureSuccessStatusCode();
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Builds a one-line purchase document; kind is Bill, Order or Return as used here, and
    /// reference links a bill to its order or a return to its bill. The base quantity is packs
    /// times perPack, so 4 packs of 6 make 24 units, and a fresh clientDocumentId is drawn unless
    /// id is given.
    /// </summary>
    private static object Doc(string kind, Guid supplier, Guid item, decimal packs, string? invoiceNo = null,
        Guid? reference = null, decimal perPack = 1m, decimal packRate = 50m, Guid? id = null) => new
    {
        clientDocumentId = id ?? Guid.NewGuid(), kind, supplierId = supplier, supplierInvoiceNo = invoiceNo,
        referenceDocumentId = reference,
        lines = new[] { new { itemId = item, packs, perPack, packRate, gstPercent = 5m, mrp = 60m, salePrice = 55m } },
    };

    /// <summary>
    /// On failure the status and body go into the assertion message; otherwise the body is parsed
    /// for the caller.
    /// </summary>
    private static async Task<JsonElement> OkJson(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task<JsonElement> Get(HttpClient client, string url) => await OkJson(await client.GetAsync(url));

    /// <summary>
    /// Asserts the exact status and returns the error text, so callers can test it with Equal or
    /// with Contains.
    /// </summary>
    private static async Task<string> Error(HttpResponseMessage res, HttpStatusCode status)
    {
        Assert.Equal(status, res.StatusCode);
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()!;
    }

    [Fact]
    public async Task Opening_the_form_gives_its_lists_the_supplier_header_and_the_inter_state_defaults()
    {
        var admin = await _api.AdminAsync();
        // The suppliers differ only in state: 27 for the inter-state case and 29 for the local
        // one.
        var supplier = await PartyAsync("SUP-F1", PartyType.Supplier);
        var local = await PartyAsync("SUP-F2", PartyType.Supplier, "29");
        var customer = await PartyAsync("CUS-F1", PartyType.Customer);

        // The form context lists the supplier but not the customer, and includes the 5% rate the
        // items here use.
        var ctx = await Get(admin, "/api/purchase/context");
        var suppliers = ctx.GetProperty("suppliers").EnumerateArray().Select(s => s.GetProperty("id").GetGuid()).ToList();
        Assert.Contains(supplier, suppliers);
        Assert.DoesNotContain(customer, suppliers);
        Assert.Contains(5m, ctx.GetProperty("gstRates").EnumerateArray().Select(r => r.GetDecimal()));
        // The admin holds create rights on purchase entry, which the context reports under
        // myPermissions.
        Assert.True(ctx.GetProperty("myPermissions").GetProperty("purchase.entry").GetProperty("create").GetBoolean());

        var header = await Get(admin, $"/api/purchase/supplier/{supplier}");
        Assert.Equal(30, header.GetProperty("creditDays").GetInt32());
        // The supplier header route answers 404 for a customer's id.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/purchase/supplier/{customer}")).StatusCode);

        var other = await Get(admin, $"/api/purchase/party/{supplier}/defaults");
        Assert.True(other.GetProperty("interState").GetBoolean());
        // Nothing has been billed yet, so the outstanding amount is 0.
        Assert.Equal(0m, other.GetProperty("outstanding").GetDecimal());
        var same = await Get(admin, $"/api/purchase/party/{local}/defaults");
        Assert.False(same.GetProperty("interState").GetBoolean());
        // An unknown party id also gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/purchase/party/{Guid.NewGuid()}/defaults")).StatusCode);
    }

    [Fact]
    public async Task Keying_an_item_finds_it_by_code_barcode_and_lot_with_its_purchase_history()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-K1", PartyType.Supplier);
        // The item tracks batches, so the bill below creates a batch whose barcode can be scanned.
        var item = await ItemAsync(admin, "K100", batches: true);
        // Four packs of six at 120 a pack.
        await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 4, "K-1", perPack: 6, packRate: 120)));

        var byCode = await Get(admin, "/api/purchase/scan?code=K100");
        var candidate = byCode.GetProperty("candidates")[0];
        Assert.Equal(item, candidate.GetProperty("itemId").GetGuid());
        // The history holds an entry for the six-unit packing, marked as from history, with the
        // pack rate 120 as its cost.
        var pack6 = candidate.GetProperty("historyAll").EnumerateArray().Single(h => h.GetProperty("packQty").GetDecimal() == 6m);
        Assert.True(pack6.GetProperty("fromHistory").GetBoolean());
        Assert.Equal(120m, pack6.GetProperty("cost").GetDecimal());
        // The item's batches are read for the candidate (the posted bill made one).
        var batch = candidate.GetProperty("batches")[0];
        Assert.Equal(120m, batch.GetProperty("cost").GetDecimal());

        // Scanning the batch's own barcode resolves to the same item as scanning its code.
        var byLot = await Get(admin, "/api/purchase/scan?code=" + batch.GetProperty("barcode").GetString());
        Assert.Equal(item, byLot.GetProperty("candidates")[0].GetProperty("itemId").GetGuid());
        var byBarcode = await Get(admin, "/api/purchase/scan?code=BCK100");
        // The item was made with no packing on its barcode, so a scan through it gives one unit
        // per pack.
        Assert.Equal(1m, byBarcode.GetProperty("perPack").GetDecimal());
        // A code of two encoded spaces counts as empty and is refused with 400.
        Assert.Equal("Enter an item code or barcode.",
            await Error(await admin.GetAsync("/api/purchase/scan?code=%20%20"), HttpStatusCode.BadRequest));

        var one = await Get(admin, $"/api/purchase/item/{item}");
        Assert.Equal("K100", one.GetProperty("code").GetString());

        var history = await Get(admin, $"/api/purchase/item/{item}/history");
        var row = history.GetProperty("rows")[0];
        Assert.Equal("K-1", row.GetProperty("invoice").GetString());
        // The history row shows 24 packed units, 4 packs × 6, and the location stock matches.
        Assert.Equal(24m, row.GetProperty("packed").GetDecimal());
        Assert.Equal(24m, history.GetProperty("locationStock")[0].GetProperty("qty").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/purchase/item/{Guid.NewGuid()}/history")).StatusCode);

        // The batch list for the item shows the same 24 units.
        var recent = await Get(admin, $"/api/purchase/batches?id={item}");
        Assert.Equal(24m, recent[0].GetProperty("qty").GetDecimal());
    }

    [Fact]
    public async Task A_bill_posts_stock_voucher_and_open_bill_then_edits_and_cancels()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-B1", PartyType.Supplier);
        var item = await ItemAsync(admin, "B100");

        var posted = await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 10, "B-1")));
        var id = posted.GetProperty("id").GetGuid();
        Assert.Equal(525m, posted.GetProperty("netAmount").GetDecimal());   // 10 × 50 + 5% GST

        var doc = await Get(admin, $"/api/purchase/{id}");
        // Nothing is paid yet, so the bill's balance equals its net amount.
        Assert.Equal(525m, doc.GetProperty("balance").GetDecimal());
        // Landing cost is per base unit before GST: 50 a pack over 1 unit a pack gives 50, not the
        // 52.5 that 525 / 10 would give.
        Assert.Equal(50m, doc.GetProperty("document").GetProperty("lines")[0].GetProperty("landingCost").GetDecimal());
        var voucher = doc.GetProperty("vouchers")[0];
        // The voucher posted for the bill balances, its debits equal to its credits.
        Assert.Equal(voucher.GetProperty("debit").GetDecimal(), voucher.GetProperty("credit").GetDecimal());
        // The supplier's ledger is credited with the bill.
        Assert.Contains(voucher.GetProperty("entries").EnumerateArray(),
            e => e.GetProperty("account").GetString() == "Party SUP-B1" && e.GetProperty("credit").GetDecimal() == 525m);
        var defaults = await Get(admin, $"/api/purchase/party/{supplier}/defaults");
        // The supplier's defaults now show 525 outstanding over one open bill.
        Assert.Equal(525m, defaults.GetProperty("outstanding").GetDecimal());
        Assert.Equal(1, defaults.GetProperty("openBills").GetInt32());

        // The same supplier invoice number from the same supplier is refused with 422, even under
        // a new clientDocumentId.
        Assert.Contains("already entered", await Error(await admin.PostAsJsonAsync("/api/purchase/documents",
            Doc("Bill", supplier, item, 1, "B-1")), HttpStatusCode.UnprocessableEntity));
        // A bill with an empty line list is refused with 422.
        Assert.Equal("Add at least one item.", await Error(await admin.PostAsJsonAsync("/api/purchase/documents", new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Bill", supplierId = supplier, lines = Array.Empty<object>(),
        }), HttpStatusCode.UnprocessableEntity));

        // Editing keeps the document number but returns a new id, which later calls must use;
        // stock then shows 4, not 14, so the original 10 were reversed.
        var edited = await OkJson(await admin.PutAsJsonAsync($"/api/purchase/documents/{id}", Doc("Bill", supplier, item, 4, "B-1")));
        Assert.Equal(posted.GetProperty("number").GetString(), edited.GetProperty("number").GetString());
        var newId = edited.GetProperty("id").GetGuid();
        var history = await Get(admin, $"/api/purchase/item/{item}/history");
        Assert.Equal(4m, history.GetProperty("locationStock")[0].GetProperty("qty").GetDecimal());

        // A reason of only a space counts as no reason.
        Assert.Equal("Enter the reason for cancelling.", await Error(await admin.PostAsJsonAsync(
            $"/api/purchase/documents/{newId}/cancel", new { reason = " " }), HttpStatusCode.UnprocessableEntity));
        Assert.Equal(HttpStatusCode.NoContent,
            (await admin.PostAsJsonAsync($"/api/purchase/documents/{newId}/cancel", new { reason = "Wrong supplier" })).StatusCode);
        var cancelled = await Get(admin, $"/api/purchase/documents/{newId}");
        // The cancelled document stays readable with status Cancelled, and its 4 units leave
        // stock, bringing it to 0.
        Assert.Equal("Cancelled", cancelled.GetProperty("status").GetString());
        history = await Get(admin, $"/api/purchase/item/{item}/history");
        Assert.Equal(0m, history.GetProperty("locationStock")[0].GetProperty("qty").GetDecimal());
    }

    [Fact]
    public async Task An_order_is_received_on_a_bill_and_a_return_is_capped_by_what_is_returnable()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-R1", PartyType.Supplier);
        var item = await ItemAsync(admin, "R100");

        // An order for 10 packs, then a bill for 8 that references it.
        var order = (await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Order", supplier, item, 10))))
            .GetProperty("id").GetGuid();
        var bill = (await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 8, "R-1", order))))
            .GetProperty("id").GetGuid();

        var returnable = await Get(admin, $"/api/purchase/documents/{bill}/returnable");
        // With perPack 1 the bill's 8 packs are 8 base units, all still returnable.
        Assert.Equal(8m, returnable.GetProperty("lines")[0].GetProperty("remainingBase").GetDecimal());
        // Returning 9 exceeds the 8 left on the bill and is refused with 422.
        Assert.Contains("only 8 can be returned", await Error(await admin.PostAsJsonAsync("/api/purchase/documents",
            Doc("Return", supplier, item, 9, reference: bill)), HttpStatusCode.UnprocessableEntity));
        await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Return", supplier, item, 3, reference: bill)));

        returnable = await Get(admin, $"/api/purchase/documents/{bill}/returnable");
        // After returning 3, 8 − 3 = 5 remain returnable.
        Assert.Equal(5m, returnable.GetProperty("lines")[0].GetProperty("remainingBase").GetDecimal());
        // The order's open quantity nets the bill raised from it by the return against that bill.
        var outstanding = await Get(admin, $"/api/purchase/{order}/outstanding");
        // openQty is keyed by the item id as a string: 10 ordered − (8 billed − 3 returned) = 5.
        Assert.Equal(5m, outstanding.GetProperty("openQty").GetProperty(item.ToString()).GetDecimal());
        // Only a bill has a returnable list; asking for the order's gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/purchase/documents/{order}/returnable")).StatusCode);
        // Only returns and the bill moved stock: 8 in, 3 out.
        var history = await Get(admin, $"/api/purchase/item/{item}/history");
        Assert.Equal(5m, history.GetProperty("locationStock")[0].GetProperty("qty").GetDecimal());
    }

    [Fact]
    public async Task The_register_lists_posted_bills_with_totals_and_needs_the_register_right()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-G1", PartyType.Supplier);
        var item = await ItemAsync(admin, "G100");
        // Two packs at 50 with 5% GST make a net of 105.
        var id = (await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 2, "G-1"))))
            .GetProperty("id").GetGuid();

        // The register route is paged and filtered by kind, date range, supplier and search text,
        // here the supplier invoice number.
        var page = await Get(admin, 
            $"/api/purchase/documents?kind=Bill&from={Today}&to={Today}&supplierId={supplier}&page=1&size=5&q=G-1");
        var row = page.GetProperty("page")[0];
        Assert.Equal(id, row.GetProperty("id").GetGuid());
        // No payment exists, so the register labels the bill Unpaid.
        Assert.Equal("Unpaid", row.GetProperty("statusLabel").GetString());
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(105m, page.GetProperty("totals").GetProperty("netAmount").GetDecimal());

        // The plain list route reports the same bill, with its net in the kpi block and the full
        // amount as balance.
        var plain = await Get(admin, $"/api/purchase?kind=Bill&from={Today}&to={Today}&supplierId={supplier}&page=1");
        Assert.Equal(105m, plain.GetProperty("kpi").GetProperty("net").GetDecimal());
        Assert.Equal(105m, plain.GetProperty("items")[0].GetProperty("balance").GetDecimal());

        var one = await Get(admin, $"/api/purchase/documents/{id}");
        Assert.Equal("G-1", one.GetProperty("document").GetProperty("supplierInvoiceNo").GetString());

        var roles = await Get(admin, "/api/settings/roles");
        // A user on the Cashier role is created with no branches and logged in separately to test
        // the access rule.
        var cashier = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Cashier").GetProperty("id").GetGuid();
        (await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = "pur-till", fullName = "Purchase Till", roleId = cashier, branchIds = Array.Empty<Guid>(),
            homePage = "Cashier", isActive = true, mustChangePassword = false, password = "till-pass-1",
        })).EnsureSuccessStatusCode();
        var till = await _api.LoginAsync("pur-till", "till-pass-1");
        // The register refuses the cashier with 403 and names the missing right in the message.
        Assert.Equal("You do not have 'View' rights on 'purchase.register'.",
            await Error(await till.GetAsync("/api/purchase/documents?kind=Bill"), HttpStatusCode.Forbidden));
        // The plain list and the single-document route refuse the cashier too.
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync("/api/purchase?kind=Bill")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await till.GetAsync($"/api/purchase/{id}")).StatusCode);
    }

    [Fact]
    public async Task Barcode_labels_list_what_is_owed_and_record_what_was_printed()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-L1", PartyType.Supplier);
        var item = await ItemAsync(admin, "L100");
        var id = (await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 5, "L-1"))))
            .GetProperty("id").GetGuid();

        // Labels owed for the bill: 5 packs × 1 per pack leave 5 to print, and each line names its
        // supplier.
        var owed = await Get(admin, $"/api/purchase/label-lines?documentId={id}");
        var line = owed[0];
        Assert.Equal(5m, line.GetProperty("remaining").GetDecimal());
        Assert.Equal("Party SUP-L1", line.GetProperty("supplier").GetString());
        // Recording 2 labels printed on the line lowers what remains from 5 to 3.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.PostAsJsonAsync("/api/purchase/label-lines/printed", new
        {
            lines = new[] { new { lineId = line.GetProperty("lineId").GetGuid(), count = 2m } },
        })).StatusCode);
        owed = await Get(admin, $"/api/purchase/label-lines?documentId={id}");
        Assert.Equal(3m, owed[0].GetProperty("remaining").GetDecimal());

        var items = await Get(admin, "/api/purchase/label-items?q=L100");
        // The item search returns the item's barcode for labels, while an empty search returns no
        // items.
        Assert.Equal("BCL100", items[0].GetProperty("barcode").GetString());
        Assert.Equal(0, (await Get(admin, "/api/purchase/label-items?q=")).GetArrayLength());

        // The print record keeps the item code and the supplier's code for the bill.
        var prints = await Get(admin, $"/api/purchase/barcode-prints?documentId={id}");
        Assert.Equal("L100", prints[0].GetProperty("itemCode").GetString());
        Assert.Equal("SUP-L1", prints[0].GetProperty("supplierCode").GetString());
    }

    [Fact]
    public async Task Barcode_labels_keep_to_the_branch_and_to_each_batchs_own_packing()
    {
        var admin = await _api.AdminAsync();
        var supplier = await PartyAsync("SUP-L2", PartyType.Supplier);
        var item = await ItemAsync(admin, "L200", batches: true);
        // Two bills for the same batch-tracked item, one packed in sixes and one in twelves, give
        // two batches.
        await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 2, "L-6", perPack: 6)));
        await OkJson(await admin.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", supplier, item, 2, "L-12", perPack: 12)));
        // Each batch's line is labelled in its own packing (and the item barcode's), not the other batch's.
        var packs = (await Get(admin, $"/api/purchase/label-lines?from={Today}&to={Today}&supplierId={supplier}")).EnumerateArray()
            .GroupBy(r => r.GetProperty("lineId").GetGuid(), r => r.GetProperty("packQty").GetDecimal()).ToList();
        // Grouped by line there are two lines, each with two rows, and no line mixes the six and
        // twelve packings.
        Assert.Equal(2, packs.Count);
        Assert.All(packs, p => Assert.Equal(2, p.Count()));
        Assert.All(packs, p => Assert.False(p.Contains(6m) && p.Contains(12m)));

        // A bill of another branch is not listed at this one.
        var branch = (await OkJson(await admin.PostAsJsonAsync("/api/company/branches", new
        {
            code = "BRL2", name = "Branch L2", address = (object?)null, phone = (string?)null, gstin = (string?)null, isHeadOffice = false,
        }))).GetProperty("id").GetGuid();
        // A second branch is made, and logging in as admin with its branchId gives a token for
        // that branch.
        var login = await OkJson(await _api.CreateClient().PostAsJsonAsync("/api/auth/login",
            new { userName = "admin", password = ApiFactory.AdminPassword, branchId = branch }));
        var other = _api.CreateClient();
        // The new client sends the branch token as a Bearer header, so its requests act at the new
        // branch.
        other.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", login.GetProperty("token").GetString());
        // The party is made through the admin client at the original branch and still used for a
        // bill at the new one.
        var otherSupplier = await PartyAsync("SUP-L3", PartyType.Supplier);
        await OkJson(await other.PostAsJsonAsync("/api/purchase/documents", Doc("Bill", otherSupplier, item, 3, "L-3")));
        // The new branch lists the one line of its bill, while the original branch lists none for
        // that supplier.
        Assert.Equal(1, (await Get(other, $"/api/purchase/label-lines?from={Today}&to={Today}&supplierId={otherSupplier}")).GetArrayLength());
        Assert.Equal(0, (await Get(admin, $"/api/purchase/label-lines?from={Today}&to={Today}&supplierId={otherSupplier}")).GetArrayLength());
    }
}
