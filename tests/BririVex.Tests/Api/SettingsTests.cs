/*
 * Drives the settings, backup, legacy-import and network-help endpoints through one shared
 * ApiFactory, mostly as JSON requests from the client AdminAsync returns, and checks status codes,
 * error text and values read back. Most tests save something, read it back through a GET or a
 * second endpoint, then send a bad request and check the refusal. Two tests also reach into the
 * factory's service provider to check the database and call BackupService directly. Because xUnit
 * builds one ApiFactory for the whole class, data saved by one test is still there for the others.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Tests.Api;

/// <summary>Settings screens, automatic backup, legacy import and network help through the real server.</summary>
public class SettingsTests : IClassFixture<ApiFactory>
{
    /// <summary>
    /// Shared by every test in the class through IClassFixture, so settings, series and templates
    /// written in one test persist into the others, and the tests have no fixed order.
    /// </summary>
    private readonly ApiFactory _api;
    public SettingsTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Reads the body as JSON and returns its "error" string; GetProperty throws if the body has no
    /// such property, so this only suits responses that carry one.
    /// </summary>
    private static async Task<string?> Error(HttpResponseMessage res)
        => (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString();

    /// <summary>
    /// Returns the first row whose "key" matches; First throws when none does, which fails the test
    /// rather than yielding a default.
    /// </summary>
    private static JsonElement Row(JsonElement rows, string key)
        => rows.EnumerateArray().First(r => r.GetProperty("key").GetString() == key);

    [Fact]
    public async Task Preferences_features_and_form_layouts_are_saved_and_read_back()
    {
        var admin = await _api.AdminAsync();
        (await admin.PutAsJsonAsync("/api/settings/variables", new { values = new Dictionary<string, string> { ["loyalty.rupeesPerPoint"] = "1,000", ["feature.freeQty"] = "False" } })).EnsureSuccessStatusCode();
        var rows = await admin.GetFromJsonAsync<JsonElement>("/api/settings/variables");
        // The grouping comma is stripped before storing, so "1,000" reads back as "1000", and the
        // capitalised "False" reads back as false below.
        Assert.Equal("1000", Row(rows, "loyalty.rupeesPerPoint").GetProperty("effective").GetString());
        var features = await admin.GetFromJsonAsync<JsonElement>("/api/settings/features");
        Assert.False(features.GetProperty("freeQty").GetBoolean());
        // wholesale was not in the request, so its true value shows the save touched only freeQty.
        Assert.True(features.GetProperty("wholesale").GetBoolean());

        // print.copies is a real key, saved on the printer screen below, yet the variables
        // endpoint refuses it as unknown.
        var other = await admin.PutAsJsonAsync("/api/settings/variables", new { values = new Dictionary<string, string> { ["print.copies"] = "2" } });
        Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
        Assert.StartsWith("Unknown setting", await Error(other));

        (await admin.PutAsJsonAsync("/api/settings/form-layout/sales-invoice", new { hidden = new[] { "batch", "batch" }, required = new[] { "mobile" } })).EnsureSuccessStatusCode();
        var layout = await admin.GetFromJsonAsync<JsonElement>("/api/settings/form-layout/sales-invoice");
        // The duplicate "batch" sent in the hidden list is stored once.
        Assert.Equal(["batch"], layout.GetProperty("hidden").EnumerateArray().Select(x => x.GetString()));
        (await admin.DeleteAsync("/api/settings/form-layout/sales-invoice")).EnsureSuccessStatusCode();
        layout = await admin.GetFromJsonAsync<JsonElement>("/api/settings/form-layout/sales-invoice");
        // After the delete the layout has no saved list and reports hidden as null rather than an
        // empty array.
        Assert.Equal(JsonValueKind.Null, layout.GetProperty("hidden").ValueKind);
        // Form names are checked: a capitalised name and one starting with a hyphen both give 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/settings/form-layout/Sales")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/settings/form-layout/-x", new { hidden = new[] { "a" } })).StatusCode);
    }

    [Fact]
    public async Task Printers_counter_devices_and_label_templates()
    {
        var admin = await _api.AdminAsync();
        (await admin.PutAsJsonAsync("/api/settings/printer", new { values = new Dictionary<string, string> { ["print.copies"] = "3", ["label.costCipher"] = "ABCDEFGHIJ", ["print.showQty"] = "false" } })).EnsureSuccessStatusCode();
        // print.showQty saved on the printer screen shows up through the separate print-context
        // endpoint as printShowQty.
        Assert.False((await admin.GetFromJsonAsync<JsonElement>("/api/sales-admin/print-context")).GetProperty("printShowQty").GetBoolean());
        var printer = await admin.GetFromJsonAsync<JsonElement>("/api/settings/printer");
        Assert.Equal("3", Row(printer.GetProperty("settings"), "print.copies").GetProperty("effective").GetString());
        var node = printer.GetProperty("nodes")[0].GetProperty("id").GetGuid();
        (await admin.PutAsJsonAsync($"/api/settings/printer/nodes/{node}", new { receiptPrinter = " TM-T82 ", cashDrawerMode = "Printer" })).EnsureSuccessStatusCode();
        printer = await admin.GetFromJsonAsync<JsonElement>("/api/settings/printer");
        // The spaces around " TM-T82 " are trimmed before saving.
        Assert.Equal("TM-T82", printer.GetProperty("nodes")[0].GetProperty("receiptPrinter").GetString());
        // "Printer" was accepted above, while "Usb" is refused as a cash drawer mode.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/settings/printer/nodes/{node}", new { cashDrawerMode = "Usb" })).StatusCode);

        var body = new { name = "Shelf", language = "English", widthMm = 50, heightMm = 25, columns = 2, body = "{NAME} {MRP} {CIPHER}", isDefault = true };
        var id = (await (await admin.PostAsJsonAsync("/api/settings/label-templates", body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        // The same body with five columns is refused, while two columns were accepted.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/settings/label-templates", body with { name = "Wide", columns = 5 })).StatusCode);
        (await admin.PutAsJsonAsync($"/api/settings/label-templates/{id}", body with { name = "Shelf 2" })).EnsureSuccessStatusCode();
        var list = await admin.GetFromJsonAsync<JsonElement>("/api/settings/label-templates");
        Assert.Contains(list.EnumerateArray(), t => t.GetProperty("name").GetString() == "Shelf 2");
        (await admin.DeleteAsync($"/api/settings/label-templates/{id}")).EnsureSuccessStatusCode();
        // The second delete finds nothing and gives 404 rather than success.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/settings/label-templates/{id}")).StatusCode);

        var design = await admin.GetFromJsonAsync<JsonElement>("/api/settings/label-design");
        // The cost cipher saved with the printer settings comes back in the label design.
        Assert.Equal("ABCDEFGHIJ", design.GetProperty("costCipher").GetString());
        Assert.Contains("{CIPHER}", (await admin.GetFromJsonAsync<string[]>("/api/settings/label-templates/placeholders"))!);
        var preview = await (await admin.PostAsJsonAsync("/api/settings/label-templates/preview", new { body = "{COMPANY}|{MRP}|{CIPHER}" })).Content.ReadFromJsonAsync<JsonElement>();
        // The MRP and company name are not in this request, so they come from the server's own
        // data; each placeholder is replaced in place and the pipe separators are kept as written.
        Assert.Equal("Test Traders|110.00|IJ", preview.GetProperty("output").GetString());
    }

    [Fact]
    public async Task Messaging_settings_keep_secrets_and_refuse_an_invalid_method()
    {
        var admin = await _api.AdminAsync();
        (await admin.PutAsJsonAsync("/api/settings/sms", new { values = new Dictionary<string, string> { ["sms.method"] = "POST", ["sms.apiKey"] = "k-123", ["email.smtpPort"] = "465" } })).EnsureSuccessStatusCode();
        var rows = await admin.GetFromJsonAsync<JsonElement>("/api/settings/sms");
        // One request mixed sms and email keys, and the sms screen saved both.
        Assert.Equal("POST", Row(rows, "sms.method").GetProperty("effective").GetString());
        Assert.Equal("465", Row(rows, "email.smtpPort").GetProperty("effective").GetString());
        var key = Row(rows, "sms.apiKey");
        Assert.True(key.GetProperty("hasValue").GetBoolean());
        // The secret apiKey reports hasValue true but an empty effective value, so a saved key is
        // not sent back to the client.
        Assert.Equal("", key.GetProperty("effective").GetString());

        var bad = await admin.PutAsJsonAsync("/api/settings/sms", new { values = new Dictionary<string, string> { ["sms.method"] = "get" } });
        // "POST" was accepted but lowercase "get" is refused, so the choice check here does not
        // ignore case.
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Contains("not a valid choice", await Error(bad));
    }

    [Fact]
    public async Task Document_series_are_previewed_created_edited_and_kept_once_used()
    {
        var admin = await _api.AdminAsync();
        var s = await admin.GetFromJsonAsync<JsonElement>("/api/settings/series");
        var node = s.GetProperty("nodes")[0];
        // The first node supplies both the node and its branch for the series requests.
        var (nodeId, branchId) = (node.GetProperty("id").GetGuid(), node.GetProperty("branchId").GetGuid());

        var preview = await (await admin.PostAsJsonAsync("/api/settings/series/preview", new { nodeId, documentType = "Bill", name = "B", pattern = "B/{NODE}/{SEQ}", digits = 4, nextNumber = 7 })).Content.ReadFromJsonAsync<JsonElement>();
        // {NODE} becomes the node's code and {SEQ} the next number padded to the digit count:
        // nextNumber 7 with 4 digits gives "0007".
        Assert.Equal($"B/{node.GetProperty("code").GetString()}/0007", preview.GetProperty("preview").GetString());
        preview = await (await admin.PostAsJsonAsync("/api/settings/series/preview", new { nodeId, documentType = "Bill", name = "B", pattern = "B/{NODE}", digits = 4, nextNumber = 7 })).Content.ReadFromJsonAsync<JsonElement>();
        // A pattern without {SEQ} still comes back as a body with an error property; its status
        // code is not checked.
        Assert.Equal("Pattern must contain {SEQ} (the running number).", preview.GetProperty("error").GetString());

        // nextNumber is written as a long so that `with` can later swap in 5L of the same type.
        var body = new { branchId, nodeId, documentType = "StockTransfer", name = "Transfers", pattern = "ST/{FY}/{SEQ}", digits = 4, nextNumber = 1L, resetEachFinancialYear = true, isDefault = false };
        var id = (await (await admin.PostAsJsonAsync("/api/settings/series", body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
        (await admin.PutAsJsonAsync($"/api/settings/series/{id}", body with { nextNumber = 5L })).EnsureSuccessStatusCode();
        s = await admin.GetFromJsonAsync<JsonElement>("/api/settings/series");
        var saved = s.GetProperty("series").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == id);
        // After the update to nextNumber 5 the stored series previews with "/0005".
        Assert.EndsWith("/0005", saved.GetProperty("preview").GetString());

        var used = await admin.DeleteAsync($"/api/settings/series/{id}");
        // While nextNumber is 5 the delete is refused with 422, the series counting as used.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, used.StatusCode);
        (await admin.PutAsJsonAsync($"/api/settings/series/{id}", body)).EnsureSuccessStatusCode();
        // Setting nextNumber back to 1 lets the same delete succeed with 204.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/settings/series/{id}")).StatusCode);
    }

    [Fact]
    public async Task A_ledger_mapping_moves_the_posting_role_to_the_chosen_account()
    {
        var admin = await _api.AdminAsync();
        var map = await admin.GetFromJsonAsync<JsonElement>("/api/settings/ledger-mapping");
        // Capital is taken from the account list that the mapping screen returns.
        var capital = map.GetProperty("accounts").EnumerateArray().First(a => a.GetProperty("name").GetString() == "Capital").GetProperty("id").GetGuid();
        var res = await admin.PutAsJsonAsync("/api/settings/ledger-mapping", new[] { new { role = "OpeningBalanceDifference", accountId = capital } });
        // A single entry in the request yields a changed count of 2.
        Assert.Equal(2, (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("changed").GetInt32());

        // The posting services find their accounts by Account.System, so this is what they now use.
        using (var scope = _api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
            // Single throws unless exactly one account carries the OpeningBalanceDifference role,
            // so this also proves the role did not stay on its old account.
            Assert.Equal(capital, db.Accounts.Single(a => a.System == BririVex.Domain.Accounting.SystemAccount.OpeningBalanceDifference).Id);
        }

        var twice = await admin.PutAsJsonAsync("/api/settings/ledger-mapping", new[] { new { role = "RoundOff", accountId = capital }, new { role = "RoundOff", accountId = Guid.NewGuid() } });
        Assert.Equal(HttpStatusCode.BadRequest, twice.StatusCode);
        // The second entry's account is a random id, yet the duplicate role is what gets reported,
        // so duplicates are checked before the accounts are looked up.
        Assert.Equal("Each posting type can be mapped only once.", await Error(twice));
    }

    [Fact]
    public async Task The_daily_backup_copies_the_database_into_the_backup_folder_and_prunes_old_ones()
    {
        // Only awaited for what it sets up in the factory; the returned client is not used here.
        await _api.AdminAsync();
        using var scope = _api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
        var company = db.Companies.Single().Id;
        // SaveAsync returns null when the save succeeds, so the backup keep count is now 2.
        Assert.Null(await new SettingsAdminService(db).SaveAsync(company, "backup", null, new Dictionary<string, string?> { ["backup.keepCount"] = "2" }));
        var backup = scope.ServiceProvider.GetRequiredService<BackupService>();
        // The backup folder may not exist yet.
        Directory.CreateDirectory(backup.Folder);
        foreach (var old in new[] { "OneTimePOS_20200101_000000_auto.db", "OneTimePOS_20200102_000000_auto.db", "OneTimePOS_20200103_000000.db" })
        {
            await File.WriteAllTextAsync(Path.Combine(backup.Folder, old), "old");
            // The pause gives each old file a distinct write time.
            await Task.Delay(50);
        }

        // As AutoBackupHostedService does on its pass.
        var file = await backup.CreateAsync(auto: true, company, null, CancellationToken.None);
        // The limit is read back through the settings service, so 2 reaches Prune.
        var keep = int.Parse((await new SettingsAdminService(db).GetAsync(company, "backup.keepCount"))!);
        // Of the files ending in _auto, the newest two, 20200102 and the new backup, stay and
        // 20200101 goes, so one file is removed; the 20200103 file has no _auto suffix and is left
        // alone.
        Assert.Equal(1, backup.Prune(keep));

        Assert.Equal(Path.Combine(_api.Folder, "backup"), backup.Folder);
        // Order() sorts the names, so the new backup's name must sort after the 2020 files to come
        // last.
        Assert.Equal(["OneTimePOS_20200102_000000_auto.db", "OneTimePOS_20200103_000000.db", file.Name], Directory.GetFiles(backup.Folder).Select(Path.GetFileName).Order());
        // The copy is opened read-only as a standalone SQLite file; one Companies row shows it
        // holds the data.
        using var copy = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(backup.Folder, file.Name)};Mode=ReadOnly");
        copy.Open();
        using var cmd = copy.CreateCommand();
        cmd.CommandText = "select count(*) from Companies";
        Assert.Equal(1L, cmd.ExecuteScalar());
        // Once a backup has been made, a last-backup time is available.
        Assert.NotNull(await backup.LastBackupUtcAsync());
    }

    [Fact]
    public async Task Legacy_import_refuses_a_malformed_connection_and_a_bad_company_id()
    {
        var admin = await _api.AdminAsync();
        var malformed = await admin.PostAsJsonAsync("/api/import/legacy/companies", new { connectionString = "this is not a connection string" });
        // Text with no key=value shape cannot be parsed as a connection string.
        Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        Assert.StartsWith("Cannot open the old BririVex database:", await Error(malformed));

        var suffix = await admin.PostAsJsonAsync("/api/import/legacy/run", new { connectionString = "Server=legacy;Database=old", suffix = "12a" });
        Assert.Equal(HttpStatusCode.BadRequest, suffix.StatusCode);
        // "12a" is not a whole number, and the refusal names the company id rather than the
        // connection.
        Assert.Equal("Invalid legacy company id.", await Error(suffix));
        var run = await admin.PostAsJsonAsync("/api/import/legacy/run", new { connectionString = "=;=", suffix = "12" });
        // Even with a numeric suffix, the unusable "=;=" connection string still gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, run.StatusCode);
    }

    [Fact]
    public async Task Network_help_lists_this_pc_and_changes_windows_only_on_windows()
    {
        var admin = await _api.AdminAsync();
        var connect = await admin.GetFromJsonAsync<JsonElement>("/api/help/connect");
        // machine is this computer's name.
        Assert.Equal(Environment.MachineName, connect.GetProperty("machine").GetString());
        Assert.All(connect.GetProperty("addresses").EnumerateArray(), a => Assert.StartsWith("http://", a.GetProperty("url").GetString()));
        var network = await admin.GetFromJsonAsync<JsonElement>("/api/help/network");
        Assert.Equal(OperatingSystem.IsWindows(), network.GetProperty("windows").GetBoolean());
        // On Windows the test stops here, so the firewall and private endpoints are only called
        // where they must refuse.
        if (OperatingSystem.IsWindows()) return;
        foreach (var (path, body) in new (string, object)[] { ("firewall", new { allow = true }), ("private", new { index = 1 }) })
        {
            var res = await admin.PostAsJsonAsync($"/api/help/network/{path}", body);
            Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
            // Off Windows both endpoints refuse with the same message.
            Assert.Equal("Only on Windows.", await Error(res));
        }
    }
}
