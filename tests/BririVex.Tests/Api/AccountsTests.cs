/*
 * Exercises the accounts HTTP API end to end against a shared ApiFactory fixture and checks
 * postings, edits, cancels, listings, balances, open bills, pickers and bank reconciliation by
 * their JSON replies. Each test starts from BooksAsync, which signs in as admin and creates fresh
 * ledgers and a customer under a random tag, so tests sharing the fixture never reuse a name or
 * party code. Json asserts success before parsing a body, and AssertError checks a failure's
 * status and its "error" text. CashierAsync supplies a lower-rights client for the permission
 * checks. One test opens a DI scope on the fixture to read the audit row straight from the
 * DbContext.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using BririVex.Infrastructure.Data;

namespace BririVex.Tests.Api;

/// <summary>
/// Manual vouchers, balances, open bills, pickers and bank reconciliation through /api/accounts.
/// Each test adds its own ledgers and a customer with an opening bill through /api/masters; the cash
/// ledger is the one setup seeds.
/// </summary>
public class AccountsTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Every voucher in the file is dated on this day, so the date-ranged queries below are built
    /// as offsets from it.
    /// </summary>
    private static readonly DateOnly Day = new(2025, 5, 10);
    private readonly ApiFactory _api;
    public AccountsTests(ApiFactory api) => _api = api;

    /// <summary>A bank, an expense, an income and a customer ledger, the customer with an opening receivable of 1000.</summary>
    private sealed record Books(Guid Cash, Guid Bank, Guid Expense, Guid Income, Guid Party, string Tag);

    /// <summary>
    /// Returns the admin client together with the ids, so callers post with the same signed-in
    /// client that created the books.
    /// </summary>
    private async Task<(HttpClient, Books)> BooksAsync()
    {
        var admin = await _api.AdminAsync();
        // Maps each account group's name to its id so ledgers can be placed by name; ToDictionary
        // throws if two groups share a name.
        var groups = (await Json(await admin.GetAsync("/api/masters/account-groups"))).EnumerateArray().ToDictionary(g => g.GetProperty("name").GetString()!, Id);
        // The first six hex characters of a new Guid give a per-call tag that is appended to
        // ledger names and used as the party code.
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Local helper that creates a ledger with a zero opening balance in the named group and
        // returns its id; bank marks it as a bank-or-cash ledger.
        async Task<Guid> Ledger(string group, string name, bool bank = false) => Id(await Json(await admin.PostAsJsonAsync("/api/masters/accounts",
            new { name = $"{name} {tag}", groupId = groups[group], isBankOrCash = bank, opening = 0, openingIsDebit = true })));
        // The customer opens with a debit of 1000, so it starts out owing 1000, which the
        // open-bill and balance tests count down from.
        var party = Id(await Json(await admin.PostAsJsonAsync("/api/masters/parties",
            new { type = "Customer", code = tag, name = $"Customer {tag}", openingBalance = 1000, openingIsDebit = true })));
        // The cash ledger is not created here; it is read from the "Cash" entry of the
        // pay-mode-to-bank map. The other ledgers are created one after another, in argument
        // order.
        var books = new Books((await Json(await admin.GetAsync("/api/accounts/paymode-banks"))).GetProperty("Cash").GetGuid(),
            await Ledger("Bank Accounts", "Bank", bank: true), await Ledger("Indirect Expenses", "Rent"), await Ledger("Indirect Incomes", "Commission"),
            party, tag);
        return (admin, books);
    }

    /// <summary>
    /// An intra-state expense at 18% GST paid in cash; for an amount of 1000 the tests expect a tax
    /// of 180 and a gross of 1180.
    /// </summary>
    private static object Expense(Guid ledger, decimal amount) =>
        new { date = Day, ledgerId = ledger, amount, gstPercent = 18, interState = false, payMode = "Cash" };

    private static async Task<JsonElement> Json(HttpResponseMessage res)
    {
        // The failure message carries the status code and raw body, so a failed call shows the
        // server's reason in the test output.
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static async Task AssertError(HttpResponseMessage res, HttpStatusCode code, string error)
    {
        Assert.Equal(code, res.StatusCode);
        // Checks for a substring rather than equality, so the server's text may hold more than the
        // expected fragment.
        Assert.Contains(error, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a user with the seeded Cashier role, no branches and a known password, then signs in
    /// as that user; used to show calls that need rights a Cashier lacks.
    /// </summary>
    private async Task<HttpClient> CashierAsync(HttpClient admin)
    {
        var roles = await admin.GetFromJsonAsync<JsonElement>("/api/settings/roles");
        // First throws if no role is named "Cashier", which ends the test at this point.
        var cashier = roles.EnumerateArray().First(r => r.GetProperty("name").GetString() == "Cashier").GetProperty("id").GetGuid();
        var name = "acc" + Guid.NewGuid().ToString("N")[..6];
        (await admin.PostAsJsonAsync("/api/settings/users", new
        {
            userName = name, fullName = name, roleId = cashier, branchIds = Array.Empty<Guid>(),
            homePage = "Cashier", isActive = true, mustChangePassword = false, password = "till-pass-1",
        })).EnsureSuccessStatusCode();
        return await _api.LoginAsync(name, "till-pass-1");
    }

    [Fact]
    public async Task Every_kind_of_voucher_posts_and_an_edit_keeps_the_number()
    {
        var (api, b) = await BooksAsync();
        // One body per posting route, each with the fields that route takes: income is paid by UPI
        // into the bank, contra moves 300 from cash to bank, the receipt auto-allocates 950 plus a
        // 50 discount, and the journal balances 75 against 75.
        var posts = new (string Route, object Body)[]
        {
            ("expense", Expense(b.Expense, 1000)),
            ("income", new { date = Day, ledgerId = b.Income, amount = 500, gstPercent = 0, interState = false, payMode = "Upi", accountId = b.Bank }),
            ("contra", new { date = Day, fromAccountId = b.Cash, toAccountId = b.Bank, amount = 300 }),
            ("voucher", new { date = Day, isReceipt = true, ledgerId = b.Income, amount = 250, payMode = "Cash" }),
            ("receipt", new { date = Day, partyId = b.Party, amount = 950, discount = 50, payMode = "Cash", autoAllocate = true, allocations = Array.Empty<object>() }),
            ("payment", new { date = Day, partyId = b.Party, amount = 100, discount = 0, payMode = "Cash", autoAllocate = false, allocations = Array.Empty<object>() }),
            ("journal", new { date = Day, lines = new[] { new { accountId = b.Expense, debit = 75, credit = 0 }, new { accountId = b.Bank, debit = 0, credit = 75 } } }),
        };
        // Each route must answer with a non-empty voucher number.
        foreach (var (route, body) in posts)
            Assert.False(string.IsNullOrEmpty((await Json(await api.PostAsJsonAsync($"/api/accounts/{route}", body))).GetProperty("number").GetString()));

        var first = await Json(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 1000)));
        // An edit through PUT does not change the voucher in place: it returns a new id that keeps
        // the old number, while the first voucher is marked Cancelled and the new one carries the
        // 2000.
        var edited = await Json(await api.PutAsJsonAsync($"/api/accounts/expense/{Id(first)}", Expense(b.Expense, 2000)));
        Assert.NotEqual(Id(first), Id(edited));
        Assert.Equal(first.GetProperty("number").GetString(), edited.GetProperty("number").GetString());
        Assert.Equal("Cancelled", (await Json(await api.GetAsync($"/api/accounts/vouchers/{Id(first)}"))).GetProperty("status").GetString());
        Assert.Equal(2000m, (await Json(await api.GetAsync($"/api/accounts/vouchers/{Id(edited)}"))).GetProperty("total").GetDecimal());
    }

    [Fact]
    public async Task Posting_refuses_a_zero_amount_and_an_unbalanced_journal()
    {
        var (api, b) = await BooksAsync();
        // A zero amount is refused with 422 before anything posts.
        await AssertError(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 0)), HttpStatusCode.UnprocessableEntity, "Enter the amount.");
        // Debits of 100 against credits of 90 leave the journal unbalanced, and the API refuses it
        // with 422.
        await AssertError(await api.PostAsJsonAsync("/api/accounts/journal", new
        {
            date = Day, lines = new[] { new { accountId = b.Expense, debit = 100, credit = 0 }, new { accountId = b.Bank, debit = 0, credit = 90 } },
        }), HttpStatusCode.UnprocessableEntity, "Voucher is not balanced");
    }

    [Fact]
    public async Task Cancel_needs_delete_rights_on_the_type_writes_an_audit_row_and_happens_once()
    {
        var (api, b) = await BooksAsync();
        var id = Id(await Json(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 400))));

        // The Cashier role lacks delete rights on expense vouchers, so the same cancel is refused
        // with 403 before the admin's cancel goes through.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await CashierAsync(api)).DeleteAsync($"/api/accounts/vouchers/{id}")).StatusCode);
        // The reason travels as a query string value; the audit row checked below must end with
        // it.
        Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync($"/api/accounts/vouchers/{id}?reason=typo")).StatusCode);
        // A cancelled voucher still reads back with its original total of 400, so cancelling keeps
        // the row instead of deleting it.
        Assert.Equal(400m, (await Json(await api.GetAsync($"/api/accounts/vouchers/{id}"))).GetProperty("total").GetDecimal());
        // A second cancel of the same voucher fails with 422, and an id that was never posted
        // gives 404.
        await AssertError(await api.DeleteAsync($"/api/accounts/vouchers/{id}"), HttpStatusCode.UnprocessableEntity, "is already cancelled");
        Assert.Equal(HttpStatusCode.NotFound, (await api.DeleteAsync($"/api/accounts/vouchers/{Guid.NewGuid()}")).StatusCode);

        // Reads the database directly through a scope on the fixture's services, because the audit
        // log is checked here without any API call.
        using var scope = _api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
        // SingleAsync makes the check strict: the cancel must leave exactly one audit row for this
        // voucher.
        var audit = await db.AuditLogs.SingleAsync(a => a.EntityId == id);
        Assert.Equal("accounts.voucher.cancel", audit.Action);
        Assert.EndsWith("typo", audit.Detail);
        // The reversal nets the rent ledger back to nothing.
        Assert.Equal(0m, (await Json(await api.GetAsync($"/api/accounts/balance?accountId={b.Expense}"))).GetProperty("balance").GetDecimal());
    }

    [Fact]
    public async Task Vouchers_list_by_type_and_ledgers_by_kind()
    {
        var (api, b) = await BooksAsync();
        // Posts a live 1000 expense and a 10 one that is then cancelled, so the listings below can
        // show the cancelled one being left out or counted.
        var live = await Json(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 1000)));
        var gone = Id(await Json(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 10))));
        await api.DeleteAsync($"/api/accounts/vouchers/{gone}");

        // Without page the reply is a bare array; types is a comma list matched without regard to
        // case, and accountId narrows the list to vouchers touching the rent ledger.
        var list = await Json(await api.GetAsync($"/api/accounts/vouchers?types=expense,income&accountId={b.Expense}"));
        var row = Assert.Single(list.EnumerateArray());
        Assert.Equal(Id(live), Id(row));
        // The listing amount is the gross: 1000 plus 18% tax of 180 gives 1180.
        Assert.Equal(1180m, row.GetProperty("amount").GetDecimal());
        Assert.Equal(180m, row.GetProperty("tax").GetDecimal());

        // Passing page switches the reply to an object with a total, stats and kpi;
        // includeCancelled brings the 10 voucher back into the count, giving 2 rows with 1
        // cancelled.
        var paged = await Json(await api.GetAsync($"/api/accounts/vouchers?types=Expense&accountId={b.Expense}&includeCancelled=true&page=1"));
        Assert.Equal(2, paged.GetProperty("total").GetInt32());
        Assert.Equal(1, paged.GetProperty("stats").GetProperty("cancelled").GetInt32());
        // The net of 1000 leaves out both the cancelled 10 and the 180 tax.
        Assert.Equal(1000m, paged.GetProperty("kpi").GetProperty("net").GetDecimal());

        // The ledgers listing filtered by kind holds only Expense rows, and the live voucher
        // appears among its items.
        var ledgers = await Json(await api.GetAsync("/api/accounts/ledgers?kind=expense"));
        Assert.Contains(ledgers.GetProperty("items").EnumerateArray(), r => Id(r) == Id(live));
        Assert.DoesNotContain(ledgers.GetProperty("items").EnumerateArray(), r => r.GetProperty("type").GetString() != "Expense");

        // One bad name in the list rejects the whole query, and "sales" is refused the same way as
        // "foo", so this route accepts only its own voucher types.
        await AssertError(await api.GetAsync("/api/accounts/vouchers?types=expense,foo"), HttpStatusCode.BadRequest, "Unknown voucher type.");
        await AssertError(await api.GetAsync("/api/accounts/vouchers?types=sales"), HttpStatusCode.BadRequest, "Unknown voucher type.");
    }

    [Fact]
    public async Task One_voucher_reads_with_its_bank_leg_tax_and_original_lines()
    {
        var (api, b) = await BooksAsync();
        var id = Id(await Json(await api.PostAsJsonAsync("/api/accounts/expense", Expense(b.Expense, 1000))));

        var v = await Json(await api.GetAsync($"/api/accounts/vouchers/{id}"));
        Assert.Equal("Expense", v.GetProperty("type").GetString());
        // On the single-voucher read, total is the 1000 net and tax the 180 kept apart.
        Assert.Equal((1000m, 180m), (v.GetProperty("total").GetDecimal(), v.GetProperty("tax").GetDecimal()));
        Assert.Equal("Cash", v.GetProperty("account").GetString());
        Assert.Equal("Cash", v.GetProperty("paymentMode").GetString());

        // The original view carries what the edit form needs: the money account, the 1180 gross
        // and the posted lines.
        var o = await Json(await api.GetAsync($"/api/accounts/voucher/{id}/original"));
        Assert.Equal(b.Cash, o.GetProperty("moneyAccountId").GetGuid());
        // A payment's cash leg is a credit; its counter leg is the party's ledger, debited.
        var ledger = (await Json(await api.GetAsync($"/api/masters/parties/{b.Party}"))).GetProperty("ledgerId").GetGuid();
        var pay = Id(await Json(await api.PostAsJsonAsync("/api/accounts/payment", new
        {
            date = Day, partyId = b.Party, amount = 100, discount = 0, payMode = "Cash", autoAllocate = false, allocations = Array.Empty<object>(),
        })));
        // The payment's entries hold exactly one line, the party ledger debited 100, so its cash
        // leg is not among them.
        var leg = Assert.Single((await Json(await api.GetAsync($"/api/accounts/vouchers/{pay}"))).GetProperty("entries").EnumerateArray());
        Assert.Equal((ledger, 100m), (leg.GetProperty("accountId").GetGuid(), leg.GetProperty("debit").GetDecimal()));
        Assert.Equal(1180m, o.GetProperty("amount").GetDecimal());
        var lines = o.GetProperty("entries").EnumerateArray().ToList();
        // An intra-state 18% expense paid in cash is expected to post four lines.
        Assert.Equal(4, lines.Count);
        // Each original line carries its ledger's group name; the rent ledger was created under
        // Indirect Expenses.
        Assert.Equal("Indirect Expenses", lines.Single(l => l.GetProperty("accountId").GetGuid() == b.Expense).GetProperty("accGroup").GetString());

        // Both the voucher read and the original view answer 404 for an unknown id.
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"/api/accounts/vouchers/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync($"/api/accounts/voucher/{Guid.NewGuid()}/original")).StatusCode);
    }

    [Fact]
    public async Task Ledger_balance_and_open_bills_follow_a_receipt()
    {
        var (api, b) = await BooksAsync();
        // A 400 bank-transfer receipt into the new bank ledger, auto-allocated against the
        // customer's 1000 opening bill.
        var receipt = Id(await Json(await api.PostAsJsonAsync("/api/accounts/receipt", new
        {
            date = Day, partyId = b.Party, amount = 400, discount = 0, payMode = "BankTransfer", accountId = b.Bank,
            autoAllocate = true, allocations = Array.Empty<object>(),
        })));

        // asOf includes the receipt's own day, so the bank shows 400 on the debit side; a day
        // earlier nothing has posted and the balance is 0.
        var bank = await Json(await api.GetAsync($"/api/accounts/balance?accountId={b.Bank}&asOf={Day:yyyy-MM-dd}"));
        Assert.Equal((400m, "Dr"), (bank.GetProperty("balance").GetDecimal(), bank.GetProperty("side").GetString()));
        Assert.Equal(0m, (await Json(await api.GetAsync($"/api/accounts/balance?accountId={b.Bank}&asOf={Day.AddDays(-1):yyyy-MM-dd}"))).GetProperty("balance").GetDecimal());

        // receivable=true asks for bills owed to us: 1000 opening less the 400 allocated leaves
        // 600.
        var open = await Json(await api.GetAsync($"/api/accounts/open-bills?partyId={b.Party}&receivable=true"));
        Assert.Equal(600m, open.GetProperty("receivable").GetDecimal());
        Assert.Equal(600m, open.GetProperty("ledgerBalance").GetDecimal());   // the opening 1000 less the receipt
        // While that receipt is being edited, its own allocation counts as free.
        var editing = await Json(await api.GetAsync($"/api/accounts/open-bills?partyId={b.Party}&editingVoucherId={receipt}"));
        Assert.Equal(1000m, editing.GetProperty("receivable").GetDecimal());

        // Both lookups answer 404 with their own message for an id that does not exist.
        await AssertError(await api.GetAsync($"/api/accounts/balance?accountId={Guid.NewGuid()}"), HttpStatusCode.NotFound, "Ledger not found.");
        await AssertError(await api.GetAsync($"/api/accounts/open-bills?partyId={Guid.NewGuid()}"), HttpStatusCode.NotFound, "Party not found.");
    }

    [Fact]
    public async Task Party_and_account_pickers_and_the_paymode_bank_map()
    {
        var (api, b) = await BooksAsync();
        // A second customer with no bills: pending only while its ledger holds a balance.
        var other = Id(await Json(await api.PostAsJsonAsync("/api/masters/parties", new { type = "Customer", code = b.Tag + "o", name = $"Opening {b.Tag}", openingBalance = 0 })));
        var ledger = (await Json(await api.GetAsync($"/api/masters/parties/{other}"))).GetProperty("ledgerId").GetGuid();
        // Debits the new party's ledger 250 against the income ledger, giving the party a balance
        // with no bill behind it.
        await Json(await api.PostAsJsonAsync("/api/accounts/journal", new
        {
            date = Day, lines = new[] { new { accountId = ledger, debit = 250, credit = 0 }, new { accountId = b.Income, debit = 0, credit = 250 } },
        }));
        // A customer whose only bill a receipt settled in full owes nothing.
        var settled = Id(await Json(await api.PostAsJsonAsync("/api/masters/parties", new { type = "Customer", code = b.Tag + "s", name = $"Settled {b.Tag}", openingBalance = 300, openingIsDebit = true })));
        // A 300 cash receipt auto-allocated against a 300 opening bill leaves this customer owing
        // nothing.
        await Json(await api.PostAsJsonAsync("/api/accounts/receipt", new
        {
            date = Day, partyId = settled, amount = 300, discount = 0, payMode = "Cash", autoAllocate = true, allocations = Array.Empty<object>(),
        }));

        // Filtering by id gives exactly one row; with nothing posted yet both closingBalance and
        // balance equal the 1000 opening.
        var party = Assert.Single((await Json(await api.GetAsync($"/api/accounts/parties?type=Customer&id={b.Party}"))).EnumerateArray());
        Assert.Equal((1000m, 1000m), (party.GetProperty("closingBalance").GetDecimal(), party.GetProperty("balance").GetDecimal()));
        // pendingOnly keeps the customer with an open bill and the one with only a ledger balance,
        // and drops the settled one.
        var pending = (await Json(await api.GetAsync("/api/accounts/parties?type=Customer&pendingOnly=true"))).EnumerateArray()
            .Select(p => p.GetProperty("name").GetString()).ToList();
        Assert.Contains($"Customer {b.Tag}", pending);
        Assert.Contains($"Opening {b.Tag}", pending);
        Assert.DoesNotContain($"Settled {b.Tag}", pending);

        // The account picker filters by kind: expense leaves out income ledgers, income leaves out
        // the system Sales ledger, and bank includes the seeded cash ledger as well as the new
        // bank.
        var expense = (await Json(await api.GetAsync("/api/accounts?kind=expense"))).EnumerateArray().Select(Id).ToList();
        Assert.Contains(b.Expense, expense);
        Assert.DoesNotContain(b.Income, expense);
        var income = (await Json(await api.GetAsync("/api/accounts?kind=income"))).EnumerateArray().ToList();
        Assert.Contains(income, r => Id(r) == b.Income);
        Assert.DoesNotContain(income, r => r.GetProperty("system").GetString() == "Sales");
        var banks = (await Json(await api.GetAsync("/api/accounts?kind=bank"))).EnumerateArray().Select(Id).ToList();
        Assert.Contains(b.Bank, banks);
        Assert.Contains(b.Cash, banks);
        // With no kind the picker returns ledgers of every kind.
        var all = (await Json(await api.GetAsync("/api/accounts"))).EnumerateArray().Select(Id).ToList();
        Assert.Contains(b.Bank, all);
        Assert.Contains(b.Expense, all);

        var modes = await Json(await api.GetAsync("/api/accounts/paymode-banks"));
        Assert.Equal(b.Cash, modes.GetProperty("Cash").GetGuid());
        // A pay mode with no mapped ledger comes back as JSON null rather than being left out.
        Assert.Equal(JsonValueKind.Null, modes.GetProperty("Upi").ValueKind);
    }

    [Fact]
    public async Task Bank_reconciliation_clears_a_line_and_the_statements_follow()
    {
        var (api, b) = await BooksAsync();
        // Two deposits into the bank: a 300 contra from cash and a 200 cheque receipt with
        // instrument number 000123, neither cleared yet.
        await Json(await api.PostAsJsonAsync("/api/accounts/contra", new { date = Day, fromAccountId = b.Cash, toAccountId = b.Bank, amount = 300 }));
        await Json(await api.PostAsJsonAsync("/api/accounts/receipt", new
        {
            date = Day, partyId = b.Party, amount = 200, discount = 0, payMode = "Cheque", instrumentNo = "000123", accountId = b.Bank,
            autoAllocate = true, allocations = Array.Empty<object>(),
        }));
        // The range runs from a day before Day to five days after, so both deposits fall inside
        // it.
        var range = $"from={Day.AddDays(-1):yyyy-MM-dd}&to={Day.AddDays(5):yyyy-MM-dd}";

        var reco = await Json(await api.GetAsync($"/api/accounts/bank-reco?accountId={b.Bank}&{range}"));
        var rows = reco.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal(2, rows.Count);
        // Finds the cheque's entry by its instrument number; this entry id is what clearing acts
        // on.
        var cheque = rows.Single(r => r.GetProperty("instrumentNo").GetString() == "000123").GetProperty("entryId").GetGuid();

        // A clearing date before the voucher's date is refused with 400.
        await AssertError(await api.PutAsJsonAsync("/api/accounts/bank-reco", new[] { new { entryId = cheque, clearedOn = Day.AddDays(-1) } }),
            HttpStatusCode.BadRequest, "clearing date cannot be before the voucher date");
        // Clearing on Day+2 falls inside the range, so the cleared filter then returns only the
        // cheque.
        Assert.Equal(HttpStatusCode.NoContent, (await api.PutAsJsonAsync("/api/accounts/bank-reco", new[] { new { entryId = cheque, clearedOn = Day.AddDays(2) } })).StatusCode);
        var cleared = await Json(await api.GetAsync($"/api/accounts/bank-reco?accountId={b.Bank}&{range}&status=cleared"));
        Assert.Equal(cheque, Assert.Single(cleared.GetProperty("rows").EnumerateArray()).GetProperty("entryId").GetGuid());
        // Reconciliation is refused with 422 for a ledger that is neither bank nor cash.
        await AssertError(await api.GetAsync($"/api/accounts/bank-reco?accountId={b.Expense}&{range}"),
            HttpStatusCode.UnprocessableEntity, "Bank reconciliation applies to bank and cash accounts only.");

        // Book closing 500 is 300 plus 200; the bank side counts only the cleared 200; the
        // uncleared 300 contra is what separates them.
        var book = await Json(await api.GetAsync($"/api/accounts/{b.Bank}/statement?{range}"));
        Assert.Equal((500m, 200m, 300m), (book.GetProperty("bookClosing").GetDecimal(), book.GetProperty("bankClosing").GetDecimal(),
            book.GetProperty("unclearedDeposits").GetDecimal()));
        // The statement route is refused with 403 for a Cashier.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await CashierAsync(api)).GetAsync($"/api/accounts/{b.Bank}/statement?{range}")).StatusCode);

        var report = await Json(await api.GetAsync($"/api/accounts/clearedbalances?{range}&status=cleared"));
        // Single with a predicate picks out the cheque line; the report shows its 200 under
        // withdrawal and names the pay mode as Cheque.
        var line = Assert.Single(report.GetProperty("entries").EnumerateArray(), e => e.GetProperty("instrumentNo").GetString() == "000123");
        Assert.Equal((200m, "Cheque"), (line.GetProperty("withdrawal").GetDecimal(), line.GetProperty("payMode").GetString()));
        Assert.StartsWith("Bank", line.GetProperty("particulars").GetString());

        // A receipt dated after the range is no line of it and owes nothing uncleared at its end.
        var before = await Json(await api.GetAsync($"/api/accounts/clearedbalances?{range}&status=uncleared"));
        await Json(await api.PostAsJsonAsync("/api/accounts/receipt", new
        {
            date = Day.AddDays(10), partyId = b.Party, amount = 70, discount = 0, payMode = "Cheque", instrumentNo = b.Tag, accountId = b.Bank,
            autoAllocate = true, allocations = Array.Empty<object>(),
        }));
        var after = await Json(await api.GetAsync($"/api/accounts/clearedbalances?{range}&status=uncleared"));
        // The out-of-range receipt is neither listed nor added to uncleared withdrawals, which
        // stay equal to the snapshot.
        Assert.DoesNotContain(after.GetProperty("entries").EnumerateArray(), e => e.GetProperty("instrumentNo").GetString() == b.Tag);
        Assert.Equal(before.GetProperty("unclearedWithdrawals").GetDecimal(), after.GetProperty("unclearedWithdrawals").GetDecimal());
        // A line cleared only after the range end is no cleared line of the range.
        Assert.Equal(HttpStatusCode.NoContent, (await api.PutAsJsonAsync("/api/accounts/bank-reco", new[] { new { entryId = cheque, clearedOn = Day.AddDays(8) } })).StatusCode);
        report = await Json(await api.GetAsync($"/api/accounts/clearedbalances?{range}&status=cleared"));
        Assert.DoesNotContain(report.GetProperty("entries").EnumerateArray(), e => e.GetProperty("instrumentNo").GetString() == "000123");
        // Without a status the report lists every line of the range.
        Assert.Contains((await Json(await api.GetAsync($"/api/accounts/clearedbalances?{range}"))).GetProperty("entries").EnumerateArray(),
            e => e.GetProperty("instrumentNo").GetString() == "000123");
    }
}
