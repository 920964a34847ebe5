/*
 * Posts masters, items, purchases, POS sales, returns and receipts through the HTTP API, then
 * reads each report endpoint and checks its figures against amounts worked out by hand. Every test
 * builds its documents with the private helpers at the end, which post JSON, assert success and
 * return the new id or the parsed body. GetAsync then reads a report and expects success, and
 * BadAsync expects a 400 with a given error text. Items default to a price of 50 plus 5% GST and a
 * cost of 30. A sale of two therefore comes to 100 taxable, 2.5 CGST, 2.5 SGST and 105 in all, and
 * a credit purchase of ten at 30 comes to 315.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace BririVex.Tests.Api;

/// <summary>
/// Reports over documents posted through the real endpoints (masters, items, purchases, POS sales and
/// returns, receipts). Each test works on its own dates and items, so the shared database does not
/// disturb its figures.
/// </summary>
public class ReportsTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Fixture shared by every test of the class. AdminAsync gives the admin client that posts and
    /// reads almost everything. CreateClient gives a fresh client whose Authorization header a test
    /// sets itself.
    /// </summary>
    private readonly ApiFactory _api;
    public ReportsTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Pick_lists_name_the_ledgers_with_their_party_the_groups_and_the_users()
    {
        // Creating a customer through the POS endpoint must also open a ledger for it, which the
        // accounts pick list then shows with the party's mobile and type.
        var admin = await _api.AdminAsync();
        var customer = await CustomerAsync(admin, "9000000001", "Pick Customer");

        // The accounts list must contain exactly one ledger named Cash, flagged as cash and placed
        // under Cash-in-hand.
        var accounts = (await GetAsync(admin, "/api/reports/accounts")).EnumerateArray().ToList();
        var cash = accounts.Single(a => a.GetProperty("name").GetString() == "Cash");
        Assert.True(cash.GetProperty("isCash").GetBoolean());
        Assert.Equal("Cash-in-hand", cash.GetProperty("group").GetString());
        // Ledgers not tied to a party, such as Cash, carry a null partyId, and GetGuid throws on a
        // null value, so the kind is checked first. Exactly one ledger must belong to the new
        // customer.
        var ledger = accounts.Single(a => a.GetProperty("partyId").ValueKind != JsonValueKind.Null && a.GetProperty("partyId").GetGuid() == customer);
        Assert.Equal("9000000001", ledger.GetProperty("mobile").GetString());
        Assert.Equal("Customer", ledger.GetProperty("partyType").GetString());

        // The groups list must give Sundry Debtors the nature Asset, and the users list must
        // include the admin login.
        var groups = await GetAsync(admin, "/api/reports/groups");
        Assert.Contains(groups.EnumerateArray(), g => g.GetProperty("name").GetString() == "Sundry Debtors" && g.GetProperty("nature").GetString() == "Asset");
        Assert.Contains((await GetAsync(admin, "/api/reports/users")).EnumerateArray(), u => u.GetProperty("userName").GetString() == "admin");
    }

    [Fact]
    public async Task Ledger_statement_of_a_party_shows_its_credit_sale_and_receipt_with_a_running_balance()
    {
        var admin = await _api.AdminAsync();
        // Each test posts on a day of its own, so date-bounded reports see only that test's
        // documents.
        var day = new DateOnly(2023, 2, 10);
        var item = await ItemAsync(admin, "LED1");
        var customer = await CustomerAsync(admin, "9000000002", "Ledger Customer");
        // With no tenders this is a credit sale: the whole 105 (2 × 50 + 5% GST) stays on the
        // customer's ledger as a debit.
        var sale = await SaleAsync(admin, day, [(item, 2m)], [], customer);
        // The receipt falls on the next day, so the two-day statement has two rows and the one-day
        // query below has something to bring forward.
        await ReceiptAsync(customer, day.AddDays(1), 40);

        // Trace for a new customer: opening 0, then the sale debits 105 (balance 105), then the
        // receipt credits 40 (balance 65), and the closing balance is 65.
        var st = await GetAsync(admin, $"/api/reports/ledger?partyId={customer}&from=2023-02-10&to=2023-02-11");
        Assert.Equal(0m, D(st, "opening"));
        var rows = st.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(sale.GetProperty("number").GetString(), rows[0].GetProperty("number").GetString());
        Assert.Equal(105m, D(rows[0], "debit"));
        Assert.Contains("Sales", rows[0].GetProperty("particulars").GetString());
        Assert.Equal(40m, D(rows[1], "credit"));
        Assert.Equal(65m, D(rows[1], "balance"));
        Assert.Equal(65m, D(st, "closing"));

        // Only the later day: the sale is brought forward.
        Assert.Equal(105m, (await GetAsync(admin, $"/api/reports/ledger?partyId={customer}&from=2023-02-11&to=2023-02-11")).GetProperty("opening").GetDecimal());

        // No party, an unknown party and an unknown account all give the same 400 text, so the
        // statement needs a ledger that exists.
        foreach (var url in new[] { "/api/reports/ledger", $"/api/reports/ledger?partyId={Guid.NewGuid()}", $"/api/reports/ledger?accountId={Guid.NewGuid()}" })
            await BadAsync(admin, url, "Choose a ledger.");
    }

    [Fact]
    public async Task Final_accounts_balance_and_show_the_gross_profit_of_a_purchase_and_a_sale()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 3, 15);
        var item = await ItemAsync(admin, "FIN1");
        // A credit purchase from a new supplier adds 300 of stock, 7.5 of input CGST and 7.5 of
        // input SGST, and leaves 315 payable to the supplier.
        await PurchaseAsync(await SupplierAsync("Final Supplier"), day, item, 10, 30, "F-1");
        // A cash sale of two, with exactly 105 tendered, follows on the same day.
        await SaleAsync(admin, day, [(item, 2m)], [("Cash", 105m)]);
        const string period = "from=2023-03-15&to=2023-03-15";

        // Bought 10 at 30 (300), sold 2 at 50 (100) from them: 8 left worth 240, so gross profit 40.
        var pl = await GetAsync(admin, $"/api/reports/profit-loss?{period}");
        // With no expenses posted, net profit equals gross profit. Closing stock minus opening
        // stock isolates this test's 240 from stock left by other tests.
        Assert.Equal(40m, D(pl, "grossProfit"));
        Assert.Equal(40m, D(pl, "netProfit"));
        Assert.Equal(240m, D(pl, "closingStock") - D(pl, "openingStock"));
        Assert.Contains(pl.GetProperty("trading").EnumerateArray(), l => l.GetProperty("name").GetString() == "Sales" && D(l, "amount") == 100m);

        // The trial balance must have equal debit and credit totals both for the period and at its
        // close. The purchase puts 7.5 on the debit side of Input CGST.
        var tb = await GetAsync(admin, $"/api/reports/trial-balance?{period}");
        Assert.Equal(D(tb, "debit"), D(tb, "credit"));
        Assert.Equal(D(tb, "closingDebit"), D(tb, "closingCredit"));
        Assert.Contains(tb.GetProperty("rows").EnumerateArray(), r => r.GetProperty("name").GetString() == "Input CGST" && D(r, "debit") == 7.5m);

        var groups = (await GetAsync(admin, "/api/reports/groups")).EnumerateArray();
        // The group id is looked up by name from the groups list, because the group-balance report
        // needs the id.
        var duties = groups.Single(g => g.GetProperty("name").GetString() == "Duties & Taxes").GetProperty("id").GetGuid();
        // The group-balance report lists the group itself first. Input tax of 15 (7.5 + 7.5) and
        // output tax of 5 (2.5 + 2.5) make 20 across its two sides.
        var gb = await GetAsync(admin, $"/api/reports/group-balance?{period}&groupId={duties}");
        Assert.Equal("Duties & Taxes", gb.GetProperty("rows")[0].GetProperty("name").GetString());
        Assert.Equal(15m + 5m, D(gb, "debit") + D(gb, "credit"));

        // The balance sheet as on the same day must balance total assets against total
        // liabilities.
        var bs = await GetAsync(admin, "/api/reports/balance-sheet?asOn=2023-03-15");
        Assert.Equal(D(bs, "totalAssets"), D(bs, "totalLiabilities"));

        // The finance summary must agree with the profit and loss figures: trading income is the
        // 100 of sales before tax, and gross profit is 40.
        var fin = await GetAsync(admin, $"/api/reports/finance?{period}");
        Assert.Equal((100m, 40m), (D(fin, "tradingIncome"), D(fin, "grossProfit")));

        // A period whose start falls after its end is refused with a 400.
        await BadAsync(admin, "/api/reports/trial-balance?from=2023-03-16&to=2023-03-15", "'From' date must be on or before 'To' date.");
    }

    [Fact]
    public async Task Books_show_a_cash_sale_of_2_x_50_at_5_percent_in_the_day_cash_and_business_books()
    {
        var admin = await _api.AdminAsync();
        var item = await ItemAsync(admin, "BOOK1");
        // A cash sale of two paid exactly, so the cash book below should rise by the full 105.
        var sale = await SaleAsync(admin, new DateOnly(2023, 4, 20), [(item, 2m)], [("Cash", 105m)]);
        const string period = "from=2023-04-20&to=2023-04-20";

        // The day book for the day holds only this voucher. Its entries credit Sales with 100 and
        // Output CGST with 2.5, and filtering by the Purchase type leaves nothing.
        var voucher = Assert.Single((await GetAsync(admin, $"/api/reports/day-book?{period}")).EnumerateArray());
        Assert.Equal("Sales", voucher.GetProperty("type").GetString());
        Assert.Equal(105m, D(voucher, "amount"));
        var entries = voucher.GetProperty("entries").EnumerateArray().ToList();
        Assert.Contains(entries, e => e.GetProperty("account").GetString() == "Sales" && D(e, "credit") == 100m);
        Assert.Contains(entries, e => e.GetProperty("account").GetString() == "Output CGST" && D(e, "credit") == 2.5m);
        Assert.Empty((await GetAsync(admin, $"/api/reports/day-book?{period}&type=Purchase")).EnumerateArray());

        // The cash book's only row for the day is the sale, as a 105 debit. Closing minus opening
        // checks the rise without depending on cash from other days.
        var cash = await GetAsync(admin, $"/api/reports/cash-book?{period}");
        var row = Assert.Single(cash.GetProperty("rows").EnumerateArray());
        Assert.Equal(sale.GetProperty("number").GetString(), row.GetProperty("number").GetString());
        Assert.Equal(105m, D(row, "debit"));
        Assert.Equal(105m, D(cash, "closing") - D(cash, "opening"));

        // The business book gives one row per day: 105 of sales and 105 received.
        var day = Assert.Single((await GetAsync(admin, $"/api/reports/business-book?{period}")).EnumerateArray());
        Assert.Equal(105m, D(day, "sales"));
        Assert.Equal(105m, D(day, "in"));

        // The Sales ledger is neither cash nor bank, so asking for its cash book must be refused.
        var sales = (await GetAsync(admin, "/api/reports/accounts")).EnumerateArray().Single(a => a.GetProperty("name").GetString() == "Sales");
        await BadAsync(admin, $"/api/reports/cash-book?{period}&accountId={sales.GetProperty("id").GetGuid()}", "Choose a cash or bank ledger.");
    }

    [Fact]
    public async Task Outstanding_follows_the_date_and_settlement_totals_each_cashier()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 5, 5);
        var item = await ItemAsync(admin, "OUT1");
        // This item sells at 40 plus 5%, that is 42 a unit.
        var small = await ItemAsync(admin, "OUT2", price: 40);
        var customer = await CustomerAsync(admin, "9000000005", "Owing Customer");
        // A credit sale of 105 to the customer, with no tenders.
        await SaleAsync(admin, day, [(item, 2m)], [], customer);
        // A cash sale of 42 paid with two cash tenders of 20 and 30: 50 tendered and 8 given back
        // as change.
        await SaleAsync(admin, day, [(small, 1m)], [("Cash", 20m), ("Cash", 30m)]);
        // The receipt of 40 comes two days after the sale and is settled against it automatically.
        await ReceiptAsync(customer, day.AddDays(2), 40);
        var supplier = await SupplierAsync("Owed Supplier");
        // A credit purchase leaves 315 owed to the supplier.
        await PurchaseAsync(supplier, day, item, 10, 30, "O-1");

        // Expects exactly one outstanding row and returns its balance.
        decimal Balance(JsonElement rows) => Assert.Single(rows.EnumerateArray()).GetProperty("balance").GetDecimal();
        // As on the day after the sale, the full 105 is open. On the receipt day, 105 − 40 = 65
        // remains. On the day before the sale there is no row.
        Assert.Equal(105m, Balance(await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-06&partyId={customer}")));
        Assert.Equal(65m, Balance(await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-07&partyId={customer}")));
        Assert.Empty((await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-04&partyId={customer}")).EnumerateArray());
        // The party view groups open bills by party; the receipt settles part of the single bill,
        // so the bill count stays 1.
        var party = Assert.Single((await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-07&view=party&partyId={customer}")).EnumerateArray());
        Assert.Equal("Owing Customer", party.GetProperty("party").GetString());
        Assert.Equal(1, party.GetProperty("bills").GetInt32());
        // Only the payable side shows the supplier's 315; the default side leaves the supplier
        // out.
        Assert.Equal(315m, Balance(await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-05&side=payable&partyId={supplier}")));
        Assert.Empty((await GetAsync(admin, $"/api/reports/outstanding?asOn=2023-05-05&partyId={supplier}")).EnumerateArray());

        // 105 on credit and 42 in cash (20 + 30 tendered, 8 change taken off once).
        var s = Assert.Single((await GetAsync(admin, "/api/reports/settlement?from=2023-05-05&to=2023-05-05")).EnumerateArray());
        // Settlement gives one row for the admin cashier, who posted both sales. Sales are 105 +
        // 42 = 147, split into 105 on credit and 42 in cash. A cashier id that matches no one
        // gives no rows.
        Assert.Equal(2, s.GetProperty("bills").GetInt32());
        Assert.Equal(147m, D(s, "sales"));
        Assert.Equal(105m, D(s, "credit"));
        Assert.Equal(42m, D(s, "cash"));
        Assert.Empty((await GetAsync(admin, $"/api/reports/settlement?from=2023-05-05&to=2023-05-05&cashierId={Guid.NewGuid()}")).EnumerateArray());
    }

    [Fact]
    public async Task Stock_reports_follow_a_purchased_lot_through_its_sale()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 6, 1);
        // STK1 has a minimum stock of 20 and tracks batches and expiry. STK2 is created but never
        // stocked.
        var lot = await ItemAsync(admin, "STK1", minStock: 20, batches: true);
        await ItemAsync(admin, "STK2");
        // The expiry is set relative to today, so the 30-day window always includes it and the
        // 5-day window never does, whatever day the test runs.
        var expiry = DateOnly.FromDateTime(DateTime.Today).AddDays(10);
        await PurchaseAsync(await SupplierAsync("Stock Supplier"), day, lot, 10, 30, "S-1", "B1", expiry);
        // BatchAsync reads the first scan candidate; batch B1 from the purchase is the only batch
        // of STK1.
        var batch = await BatchAsync("STK1");
        // Three are sold from that batch the next day: 150 + 7.5 = 157.5, with 158 tendered.
        await SaleAsync(admin, day.AddDays(1), [(lot, 3m)], [("Cash", 158m)], batch: batch);

        // The batch-wise view gives one row for B1 and one for STK2. B1 holds 10 − 3 = 7, valued
        // at 7 × 30 = 210.
        var rows = (await GetAsync(admin, "/api/reports/stock-details?q=STK&batchWise=true")).EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        var b1 = rows.Single(r => r.GetProperty("batchNo").GetString() == "B1");
        Assert.Equal(7m, D(b1, "qty"));
        Assert.Equal(210m, D(b1, "value"));
        // hideZero drops the unstocked STK2. belowMin keeps STK1 because 7 < 20.
        Assert.Equal("STK1", Assert.Single((await GetAsync(admin, "/api/reports/stock-details?q=STK&hideZero=true")).EnumerateArray()).GetProperty("code").GetString());
        Assert.Equal("STK1", Assert.Single((await GetAsync(admin, "/api/reports/stock-details?q=STK&belowMin=true&hideZero=true")).EnumerateArray()).GetProperty("code").GetString());
        // The 30-day expiry window keeps the row for STK1; the 5-day window leaves nothing.
        Assert.Single((await GetAsync(admin, "/api/reports/stock-details?q=STK&expiringInDays=30")).EnumerateArray());
        Assert.Empty((await GetAsync(admin, "/api/reports/stock-details?q=STK&expiringInDays=5")).EnumerateArray());
        // As on the purchase day, the next day's sale is not yet counted, so 10 remain.
        Assert.Equal(10m, Assert.Single((await GetAsync(admin, "/api/reports/stock-details?q=STK1&asOn=2023-06-01")).EnumerateArray()).GetProperty("qty").GetDecimal());

        // The period covers both the purchase day and the sale day, filtered to STK1.
        const string period = "from=2023-06-01&to=2023-06-02&q=STK1";
        // Trace: opening 0, in 10, out 3, closing 0 + 10 − 3 = 7, and inward value 10 × 30 = 300.
        var sum = Assert.Single((await GetAsync(admin, $"/api/reports/stock-summary?{period}")).EnumerateArray());
        Assert.Equal((0m, 10m, 3m, 7m, 300m), (D(sum, "opening"), D(sum, "in"),
            D(sum, "out"), D(sum, "closing"), D(sum, "inValue")));
        // The inward report has the single purchase line of 10, and the outward report, filtered
        // to sales, has the 3 sold.
        var inward = Assert.Single((await GetAsync(admin, $"/api/reports/inward?{period}")).EnumerateArray());
        Assert.Equal("PurchaseInvoice", inward.GetProperty("type").GetString());
        Assert.Equal(10m, D(inward, "qty"));
        Assert.Equal(3m, Assert.Single((await GetAsync(admin, $"/api/reports/outward?{period}&type=Sale")).EnumerateArray()).GetProperty("qty").GetDecimal());
        // Purchase tracking follows the lot: 10 purchased, 3 sold and 7 still in stock.
        var track = Assert.Single((await GetAsync(admin, $"/api/reports/purchase-track?{period}")).EnumerateArray());
        Assert.Equal((10m, 3m, 7m), (D(track, "purchased"), D(track, "sold"), D(track, "stock")));

        // A period of fifteen years is over the ten-year limit and is refused.
        await BadAsync(admin, "/api/reports/stock-summary?from=2010-01-01&to=2025-01-01", "Choose a period of at most 10 years.");
    }

    [Fact]
    public async Task Sales_report_groups_a_sale_and_its_return_by_every_view()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 7, 7);
        // A category of its own lets the category view below name exactly one group.
        var category = await CategoryAsync("Report Grocery");
        var item = await ItemAsync(admin, "TRD1", category: category);
        var customer = await CustomerAsync(admin, "9000000007", "Trade Customer");
        // A sale of 4 × 50 = 200 + 10 tax = 210 to the customer, paid in cash.
        var sale = await SaleAsync(admin, day, [(item, 4m)], [("Cash", 210m)], customer);
        // A return of 2 against that sale, made by posting kind SalesReturn with the sale's id as
        // reference: 100 + 5 = 105.
        await SaleAsync(admin, day, [(item, 2m)], [("Cash", 105m)], customer, "SalesReturn", sale.GetProperty("id").GetGuid());
        const string period = "from=2023-07-07&to=2023-07-07";

        // The default view has one row per bill. The return is a second row with a negative net,
        // 210 and −105.
        var bills = (await GetAsync(admin, $"/api/reports/sales?{period}")).EnumerateArray().ToList();
        Assert.Equal(2, bills.Count);
        var bill = bills.Single(b => b.GetProperty("kind").GetString() == "Sales");
        Assert.Equal((210m, 200m, 5m, 5m, 1), (D(bill, "net"), D(bill, "taxable"),
            D(bill, "cgst"), D(bill, "sgst"), bill.GetProperty("bills").GetInt32()));
        Assert.Equal(-105m, bills.Single(b => b.GetProperty("kind").GetString() == "SalesReturn").GetProperty("net").GetDecimal());

        // Asks for the report grouped by the given view and expects exactly one group back.
        async Task<JsonElement> View(string view, string extra = "") => Assert.Single((await GetAsync(admin, $"/api/reports/sales?{period}&view={view}{extra}")).EnumerateArray());
        // By day, the return is netted in: 210 − 105 = 105 over 2 bills. With returns=false, only
        // the 210 sale remains.
        var byDay = await View("day");
        Assert.Equal((105m, 2), (D(byDay, "net"), byDay.GetProperty("bills").GetInt32()));
        Assert.Equal(210m, (await View("day", "&returns=false")).GetProperty("net").GetDecimal());
        // The item view nets the quantity the same way: 4 sold − 2 returned = 2.
        Assert.Equal(2m, (await View("item")).GetProperty("qty").GetDecimal());
        Assert.Equal("Report Grocery", (await View("category")).GetProperty("name").GetString());
        Assert.Equal("Trade Customer", (await View("customer")).GetProperty("name").GetString());
        // The sales carry no salesman, so they fall into the No salesman group. The month key has
        // the form year-month.
        Assert.Equal("No salesman", (await View("salesman")).GetProperty("name").GetString());
        Assert.Equal("2023-07", (await View("month")).GetProperty("key").GetString());
        // After the return, the original sale is found under the Refunded status and no longer
        // under Active.
        Assert.Equal(sale.GetProperty("number").GetString(), (await View("bill", "&returns=false&status=Refunded")).GetProperty("number").GetString());
        Assert.Empty((await GetAsync(admin, $"/api/reports/sales?{period}&returns=false&status=Active")).EnumerateArray());
        // Only cash was tendered, so a Card filter finds nothing, and an unknown category finds
        // nothing.
        Assert.Empty((await GetAsync(admin, $"/api/reports/sales?{period}&payMode=Card")).EnumerateArray());
        Assert.Empty((await GetAsync(admin, $"/api/reports/sales?{period}&categoryId={Guid.NewGuid()}")).EnumerateArray());
    }

    [Fact]
    public async Task Gst_and_purchase_reports_show_a_sale_of_2_x_50_at_5_percent_against_a_purchase()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 8, 8);
        var item = await ItemAsync(admin, "GST1");
        var supplier = await SupplierAsync("Gst Supplier");
        await PurchaseAsync(supplier, day, item, 10, 30, "G-1");
        await SaleAsync(admin, day, [(item, 2m)], [("Cash", 105m)]);
        const string period = "from=2023-08-08&to=2023-08-08";

        // The B2C rows group sales by tax rate: 100 taxable at 5%, split into 2.5 CGST and 2.5
        // SGST.
        var gst = await GetAsync(admin, $"/api/reports/gst?{period}");
        var b2c = Assert.Single(gst.GetProperty("b2c").EnumerateArray());
        Assert.Equal((5m, 100m, 2.5m, 2.5m), (D(b2c, "rate"), D(b2c, "taxable"),
            D(b2c, "cgst"), D(b2c, "sgst")));
        // The HSN summary holds the one code of the item: quantity 2 and value 105 including tax.
        var hsn = Assert.Single(gst.GetProperty("hsn").EnumerateArray());
        Assert.Equal(("9999", 2m, 105m), (hsn.GetProperty("hsn").GetString(), D(hsn, "qty"), D(hsn, "value")));
        // GSTR-3B sets outward tax against input credit. SGST payable is 2.5 − 7.5 = −5, so more
        // credit than tax.
        var b3 = gst.GetProperty("gstr3B");
        Assert.Equal(2.5m, b3.GetProperty("outward").GetProperty("cgst").GetDecimal());
        Assert.Equal(7.5m, b3.GetProperty("inputCredit").GetProperty("cgst").GetDecimal());
        Assert.Equal(-5m, b3.GetProperty("payable").GetProperty("sgst").GetDecimal());

        // The purchase register shows the supplier's invoice number as the bill number and
        // "Credit" in the party column. Net and due are both 315, because nothing has been paid.
        var bill = Assert.Single((await GetAsync(admin, $"/api/reports/purchase?{period}")).EnumerateArray());
        Assert.Equal(("G-1", "Credit", 315m, 315m), (bill.GetProperty("number").GetString(), bill.GetProperty("party").GetString(),
            D(bill, "net"), D(bill, "due")));
        // The item view gives the 10 bought, and the supplier view names the supplier.
        Assert.Equal(10m, Assert.Single((await GetAsync(admin, $"/api/reports/purchase?{period}&view=item")).EnumerateArray()).GetProperty("qty").GetDecimal());
        Assert.Equal("Gst Supplier", Assert.Single((await GetAsync(admin, $"/api/reports/purchase?{period}&view=supplier")).EnumerateArray()).GetProperty("name").GetString());
    }

    [Fact]
    public async Task Mis_hub_shows_the_period_sales_and_its_movers()
    {
        var admin = await _api.AdminAsync();
        var day = new DateOnly(2023, 9, 9);
        var fast = await ItemAsync(admin, "MIS1");
        // The slow mover sells at 40 + 5% = 42.
        var slow = await ItemAsync(admin, "MIS2", price: 40);
        // MIS3 is bought but never sold, so it counts in stock but in no sales figure.
        await PurchaseAsync(await SupplierAsync("Mis Supplier"), day, await ItemAsync(admin, "MIS3"), 10, 30, "M-1");
        // Four of MIS1 (200 + 10 tax) and one of MIS2 (40 + 2 tax) on one bill: 210 + 42 = 252,
        // paid exactly.
        await SaleAsync(admin, day, [(fast, 4m), (slow, 1m)], [("Cash", 252m)]);

        // take=1 caps each mover list at one entry.
        var mis = await GetAsync(admin, "/api/reports/mis?from=2023-09-09&to=2023-09-09&take=1");
        Assert.Equal(252m, D(mis, "periodSales"));
        Assert.Equal(1, mis.GetProperty("periodBills").GetInt32());
        // (200 - 4 x 30) + (40 - 30).
        Assert.Equal(90m, D(mis, "periodProfit"));
        // MIS1, with the larger sale, heads both the top list and the fast list.
        Assert.Equal("MIS1", Assert.Single(mis.GetProperty("top").EnumerateArray()).GetProperty("code").GetString());
        Assert.Equal("MIS1", Assert.Single(mis.GetProperty("fast").EnumerateArray()).GetProperty("code").GetString());
        // The slow list also holds one entry, because of the same cap.
        Assert.Single(mis.GetProperty("slow").EnumerateArray());
    }

    [Fact]
    public async Task Dashboard_counts_todays_sale_and_lists_it()
    {
        var admin = await _api.AdminAsync();
        // DASH1 has a minimum stock of 5 and no stock at all, so it counts as low stock.
        var item = await ItemAsync(admin, "DASH1", minStock: 5);
        // Today's figures may already include other tests' sales, so the test compares a before
        // and an after reading rather than absolute values.
        var before = await GetAsync(admin, "/api/dashboard/summary");
        // The sale is dated today by the local clock, as the dashboard's today totals need.
        var sale = await SaleAsync(admin, DateOnly.FromDateTime(DateTime.Now), [(item, 2m)], [("Cash", 105m)]);

        var after = await GetAsync(admin, "/api/dashboard/summary");
        Assert.Equal(before.GetProperty("todayInvoices").GetInt32() + 1, after.GetProperty("todayInvoices").GetInt32());
        Assert.Equal(D(before, "todaySales") + 105m, D(after, "todaySales"));
        Assert.True(after.GetProperty("minimumStock").GetInt32() >= 1);

        var insights = await GetAsync(admin, "/api/dashboard/insights");
        Assert.Contains(insights.GetProperty("recent").EnumerateArray(), r => r.GetProperty("number").GetString() == sale.GetProperty("number").GetString());
        // Low stock lists the item by its name, which ItemAsync forms as the code plus " item".
        Assert.Contains(insights.GetProperty("lowStock").EnumerateArray(), r => r.GetProperty("name").GetString() == "DASH1 item");
        // The daily series always has 30 entries, one per day.
        Assert.Equal(30, insights.GetProperty("daily").GetArrayLength());
    }

    [Fact]
    public async Task Dashboard_dues_are_those_of_the_signed_in_branch()
    {
        var admin = await _api.AdminAsync();
        var item = await ItemAsync(admin, "DASH2");
        var customer = await CustomerAsync(admin, "9000000009", "Branch Customer");
        // Adds a second branch, which is not the head office.
        var branch = await PostAsync("/api/company/branches", new { code = "BR2", name = "Second branch", isHeadOffice = false });
        // Logs in as admin again with that branch id; the token returned signs in to the new
        // branch.
        var login = await _api.CreateClient().PostAsJsonAsync("/api/auth/login", new { userName = "admin", password = ApiFactory.AdminPassword, branchId = branch });
        var other = _api.CreateClient();
        other.DefaultRequestHeaders.Authorization = new("Bearer", (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString());

        var before = await GetAsync(admin, "/api/dashboard/summary");
        // A credit sale of 105 is posted through the second branch's client.
        await SaleAsync(other, DateOnly.FromDateTime(DateTime.Now), [(item, 2m)], [], customer);
        // The original client's outstanding is unchanged, while the second branch shows exactly
        // the 105 of its one credit sale.
        Assert.Equal(D(before, "outstanding"), D(await GetAsync(admin, "/api/dashboard/summary"), "outstanding"));
        Assert.Equal(105m, D(await GetAsync(other, "/api/dashboard/summary"), "outstanding"));
    }

    // ──────────────────────────────── helpers

    private static decimal D(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    /// <summary>
    /// Reads a report and fails with the URL, the status and the body when the call does not
    /// succeed, then returns the parsed JSON root.
    /// </summary>
    private static async Task<JsonElement> GetAsync(HttpClient client, string url)
    {
        var res = await client.GetAsync(url);
        Assert.True(res.IsSuccessStatusCode, $"{url}: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Expects a 400 whose JSON body carries exactly the given text in its error property.
    /// </summary>
    private static async Task BadAsync(HttpClient client, string url, string error)
    {
        var res = await client.GetAsync(url);
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Equal(error, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    /// <summary>An item sold at <paramref name="price"/> plus 5% GST (HSN 9999), bought at 30.</summary>
    private static async Task<Guid> ItemAsync(HttpClient admin, string code, decimal price = 50, decimal minStock = 0, bool batches = false, Guid? category = null)
    {
        // priceIncludesTax is false, so the 5% is added on top of the sale price. The batches flag
        // turns on both batch and expiry tracking.
        var res = await admin.PostAsJsonAsync("/api/items", new
        {
            code, name = code + " item", unitCode = "NOS", gstPercent = 5m, hsnCode = "9999", mrp = 0m, salePrice = price,
            wholesalePrice = 0m, purchasePrice = 30m, minStock, reorderLevel = 0m, priceIncludesTax = false,
            trackBatches = batches, trackExpiry = batches, categoryId = category,
        });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    private static async Task<Guid> CustomerAsync(HttpClient admin, string mobile, string name)
    {
        // Posts the customer at the POS endpoint and returns its id.
        var res = await admin.PostAsJsonAsync("/api/pos/customers", new { mobile, name });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>
    /// lines pairs each item id with a quantity. The one batch id, if given, goes on every line. An
    /// empty tender list leaves the whole net on credit to the customer. kind and reference let the
    /// same helper post returns.
    /// </summary>
    private static async Task<JsonElement> SaleAsync(HttpClient admin, DateOnly date, (Guid Item, decimal Qty)[] lines, (string Type, decimal Amount)[] tenders,
        Guid? customer = null, string kind = "Sales", Guid? reference = null, Guid? batch = null)
    {
        var res = await admin.PostAsJsonAsync("/api/pos/sales", new
        {
            clientDocumentId = Guid.NewGuid(), kind, date, customerId = customer, referenceDocumentId = reference,
            lines = lines.Select(l => new { itemId = l.Item, qty = l.Qty, batchId = batch }),
            tenders = tenders.Select(t => new { type = t.Type, amount = t.Amount }),
        });
        Assert.True(res.IsSuccessStatusCode, await res.Content.ReadAsStringAsync());
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Posts through a fresh admin client and returns the id of what was created. A failure shows
    /// the URL, the status and the body.
    /// </summary>
    private async Task<Guid> PostAsync(string url, object body)
    {
        var res = await (await _api.AdminAsync()).PostAsJsonAsync(url, body);
        Assert.True(res.IsSuccessStatusCode, $"{url}: {(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }

    /// <summary>A registered supplier of the home state, made on the masters screen (its ledger goes under Sundry Creditors).</summary>
    private Task<Guid> SupplierAsync(string name) => PostAsync("/api/masters/parties", new { type = "Supplier", name, gstin = "29ABCDE1234F1Z5" });

    /// <summary>
    /// Creates an item category on the masters screen and returns its id.
    /// </summary>
    private Task<Guid> CategoryAsync(string name) => PostAsync("/api/masters/categories", new { name });

    /// <summary>
    /// Scans the item code and takes the batch id of the first candidate.
    /// </summary>
    private async Task<Guid> BatchAsync(string code) =>
        (await GetAsync(await _api.AdminAsync(), "/api/pos/scan?code=" + code)).GetProperty("candidates")[0].GetProperty("batchId").GetGuid();

    /// <summary>A credit purchase of <paramref name="qty"/> at <paramref name="rate"/> + 5% GST, posted through /api/purchase/documents.</summary>
    private Task<Guid> PurchaseAsync(Guid supplier, DateOnly date, Guid item, decimal qty, decimal rate, string invoice,
        string? batchNo = null, DateOnly? expiry = null) => PostAsync("/api/purchase/documents", new
        {
            clientDocumentId = Guid.NewGuid(), kind = "Bill", supplierId = supplier, date, supplierInvoiceNo = invoice,
            lines = new[] { new { itemId = item, packs = qty, packRate = rate, gstPercent = 5m, batchNo, expiryDate = expiry } },
        });

    /// <summary>A cash receipt from a customer, settled against its bills oldest first, through /api/accounts/receipt.</summary>
    private Task<Guid> ReceiptAsync(Guid customer, DateOnly date, decimal amount) => PostAsync("/api/accounts/receipt", new
    {
        date, partyId = customer, amount, payMode = "Cash", autoAllocate = true, allocations = Array.Empty<object>(),
    });
}
