/*
 * Runs first-time setup and two helpers used after it. DataSeeder checks that no company exists,
 * then builds the company, head office, this machine's till, account tree, GST rates, units, roles
 * and admin user in the context, and writes them with one save. DocumentNumberService finds or
 * creates a numbering series for this till and asks it for numbers until one is not already used
 * by a sales or purchase document. LabelTemplateRenderer fills label templates by swapping brace
 * tokens for values, including a letter code built from the cost.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Organization;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Values entered on the setup screen; Gstin may be left out and is then stored as null on the
/// company.
/// </summary>
public sealed record SeedRequest(
    string CompanyName,
    string StateCode,
    string State,
    string AdminUserName,
    string AdminPassword,
    string? Gstin = null);

/// <summary>
/// Builds the first company and its default data; every entity is only added to the context, and a
/// single save at the end of SeedAsync writes the whole set together.
/// </summary>
public sealed class DataSeeder
{
    private readonly BririVexDbContext _db;
    private readonly PasswordHasher _hasher;
    private readonly NodeIdentity _node;

    public DataSeeder(BririVexDbContext db, PasswordHasher hasher, NodeIdentity node)
    {
        _db = db;
        _hasher = hasher;
        _node = node;
    }

    /// <summary>
    /// Query filters are bypassed, so a company hidden by any global filter still counts and setup
    /// cannot run twice.
    /// </summary>
    public Task<bool> IsInitialisedAsync(CancellationToken ct = default)
        => _db.Companies.IgnoreQueryFilters().AnyAsync(ct);

    /// <summary>First-run setup: company, branch, node, account tree,
    /// GST rates, default units, roles and the first administrator.</summary>
    public async Task<Company> SeedAsync(SeedRequest r, CancellationToken ct = default)
    {
        // The already-initialised check runs before the password check, so a second run fails on
        // that check whatever password is given.
        if (await IsInitialisedAsync(ct))
            throw new InvalidOperationException("Already initialised.");
        if (r.AdminPassword.Length < SecurityAdminService.MinPasswordLength)
            throw new ArgumentException("Admin password must be at least 8 characters.");

        // Ids are read from these new objects and wired into branch, node, accounts and roles
        // before anything is saved.
        var company = new Company
        {
            Code = "001",
            Name = r.CompanyName,
            Gstin = r.Gstin,
            Address = new Address { State = r.State, StateCode = r.StateCode },
        };
        var branch = new Branch
        {
            CompanyId = company.Id,
            Code = "HO",
            Name = "Head office",
            IsHeadOffice = true,
            Address = new Address { State = r.State, StateCode = r.StateCode },
        };
        // The node takes its Id and code from NodeIdentity, so this machine's identity matches the
        // stored till that document series are keyed on.
        var node = new Node
        {
            Id = _node.NodeId,
            CompanyId = company.Id,
            BranchId = branch.Id,
            Code = _node.NodeCode,
            Name = "Main",
            Kind = NodeKind.Terminal,
        };
        _db.AddRange(company, branch, node);

        SeedAccounts(company.Id);
        SeedTaxAndUnits(company.Id);

        var admin = new Domain.Security.Role
        {
            CompanyId = company.Id,
            Name = "Administrator",
            IsSystem = true,
        };
        var manager = new Domain.Security.Role
        {
            CompanyId = company.Id,
            Name = "Manager",
            IsSystem = true,
        };
        var cashier = new Domain.Security.Role
        {
            CompanyId = company.Id,
            Name = "Cashier",
            IsSystem = true,
        };
        // Every screen gets a permission row in all three roles, so each role has an explicit
        // entry per screen rather than a missing one.
        foreach (var s in Domain.Security.Screens.All)
        {
            admin.Permissions.Add(new Domain.Security.RolePermission
            {
                RoleId = admin.Id, Screen = s.Key,
                View = true, Create = true, Edit = true, Delete = true,
                Print = true, Export = true, Approve = true,
            });
            // Managers get every screen except settings, where only printers and preferences are
            // allowed; for example "settings.printers" is true, any other "settings." key is false
            // and a key outside settings is true. Delete is never granted to managers.
            var managerScreen = s.Key.StartsWith("settings.", StringComparison.Ordinal)
                ? s.Key is "settings.printers" or "settings.preferences"
                : true;
            manager.Permissions.Add(new Domain.Security.RolePermission
            {
                RoleId = manager.Id, Screen = s.Key,
                View = managerScreen, Create = managerScreen, Edit = managerScreen,
                Delete = false, Print = managerScreen, Export = managerScreen,
                Approve = managerScreen,
            });
            // Cashiers get View, Create and Print only on these counter screens; the other flags
            // are not set here, so they keep whatever value RolePermission starts with.
            var cashierScreen = s.Key is "dashboard.counter" or "sales.pos"
                or "sales.held-bills" or "sales.collection" or "master.customers"
                or "sales.cash-session" or "sales.return";
            cashier.Permissions.Add(new Domain.Security.RolePermission
            {
                RoleId = cashier.Id, Screen = s.Key,
                View = cashierScreen, Create = cashierScreen, Print = cashierScreen,
            });
        }
        _db.Roles.AddRange(admin, manager, cashier);
        // The admin password is stored only as the hasher's output, and the user is linked to the
        // Administrator role created above.
        _db.Users.Add(new Domain.Security.AppUser
        {
            CompanyId = company.Id,
            UserName = r.AdminUserName,
            FullName = "Administrator",
            RoleId = admin.Id,
            PasswordHash = _hasher.Hash(r.AdminPassword),
            HomePage = Domain.Security.HomePage.Admin,
        });

        // Nothing before this line touches the database apart from the initialised check, so a
        // failure before here writes nothing.
        await _db.SaveChangesAsync(ct);
        return company;
    }

    private void SeedAccounts(Guid companyId)
    {
        // Every group is marked as a system group; gp marks groups that count toward gross profit,
        // which are sales, purchase and direct expenses here.
        AccountGroup AddGroup(string name, AccountNature n, Guid? parent = null, bool gp = false)
        {
            var g = new AccountGroup
            {
                CompanyId = companyId, Name = name, Nature = n, ParentId = parent,
                AffectsGrossProfit = gp, IsSystem = true,
            };
            _db.AccountGroups.Add(g);
            return g;
        }
        // The account code is the name in upper case with spaces replaced by underscores, so
        // "Walk-in Customer" becomes "WALK-IN_CUSTOMER" and "Cash Short / Excess" becomes
        // "CASH_SHORT_/_EXCESS".
        void AddAccount(AccountGroup g, string name, SystemAccount sys = SystemAccount.None,
            bool bank = false)
            => _db.Accounts.Add(new Account
            {
                CompanyId = companyId, GroupId = g.Id, Name = name,
                Code = name.ToUpperInvariant().Replace(' ', '_'), System = sys,
                IsBankOrCash = bank,
            });

        // Groups are created before accounts because each account needs its group's Id; Sundry
        // Creditors, Bank Accounts and Fixed Assets start with no accounts.
        var capital = AddGroup("Capital Account", AccountNature.Equity);
        var current = AddGroup("Current Liabilities", AccountNature.Liability);
        var duties = AddGroup("Duties & Taxes", AccountNature.Liability, current.Id);
        AddGroup("Sundry Creditors", AccountNature.Liability, current.Id);
        var assets = AddGroup("Current Assets", AccountNature.Asset);
        var cash = AddGroup("Cash-in-hand", AccountNature.Asset, assets.Id);
        AddGroup("Bank Accounts", AccountNature.Asset, assets.Id);
        var debtors = AddGroup("Sundry Debtors", AccountNature.Asset, assets.Id);
        var stock = AddGroup("Stock-in-hand", AccountNature.Asset, assets.Id);
        AddGroup("Fixed Assets", AccountNature.Asset);
        var sales = AddGroup("Sales Accounts", AccountNature.Income, gp: true);
        var purchase = AddGroup("Purchase Accounts", AccountNature.Expense, gp: true);
        var direct = AddGroup("Direct Expenses", AccountNature.Expense, gp: true);
        var indirect = AddGroup("Indirect Expenses", AccountNature.Expense);
        var incomes = AddGroup("Indirect Incomes", AccountNature.Income);

        // Each SystemAccount value is tied to exactly one account, so other code can find the
        // ledger it needs by that value instead of by name.
        AddAccount(capital, "Capital");
        AddAccount(capital, "Opening Balance Difference", SystemAccount.OpeningBalanceDifference);
        AddAccount(cash, "Cash", SystemAccount.Cash, bank: true);
        AddAccount(debtors, "Walk-in Customer", SystemAccount.WalkInCustomer);
        AddAccount(stock, "Stock in Hand", SystemAccount.Stock);
        AddAccount(sales, "Sales", SystemAccount.Sales);
        AddAccount(sales, "Sales Return", SystemAccount.SalesReturn);
        AddAccount(purchase, "Purchase", SystemAccount.Purchase);
        AddAccount(purchase, "Purchase Return", SystemAccount.PurchaseReturn);
        AddAccount(duties, "Output CGST", SystemAccount.OutputCgst);
        AddAccount(duties, "Output SGST", SystemAccount.OutputSgst);
        AddAccount(duties, "Output IGST", SystemAccount.OutputIgst);
        AddAccount(duties, "Output Cess", SystemAccount.OutputCess);
        AddAccount(duties, "Input CGST", SystemAccount.InputCgst);
        AddAccount(duties, "Input SGST", SystemAccount.InputSgst);
        AddAccount(duties, "Input IGST", SystemAccount.InputIgst);
        AddAccount(duties, "Input Cess", SystemAccount.InputCess);
        AddAccount(direct, "Freight Inward", SystemAccount.FreightInward);
        AddAccount(indirect, "Round Off", SystemAccount.RoundOff);
        AddAccount(indirect, "Discount Allowed", SystemAccount.DiscountAllowed);
        AddAccount(indirect, "Freight Outward", SystemAccount.FreightOutward);
        AddAccount(indirect, "Cash Short / Excess", SystemAccount.CashShortExcess);
        AddAccount(indirect, "Stock Adjustment", SystemAccount.StockAdjustment);
        AddAccount(indirect, "Loyalty Points Redeemed", SystemAccount.LoyaltyRedeemed);
        AddAccount(incomes, "Discount Received", SystemAccount.DiscountReceived);
        AddAccount(incomes, "Card Charges Collected", SystemAccount.CardChargesCollected);
    }

    private void SeedTaxAndUnits(Guid companyId)
    {
        // The format drops trailing zeros, so 0.25 becomes "GST 0.25%" and 5 becomes "GST 5%";
        // only the 0% rate is marked nil-rated.
        foreach (var pct in new[] { 0m, 0.25m, 3m, 5m, 12m, 18m, 28m })
            _db.TaxRates.Add(new TaxRate
            {
                CompanyId = companyId,
                Name = $"GST {pct:0.##}%",
                GstPercent = pct,
                IsNilRated = pct == 0m,
            });
        // Exempt is a separate rate that also has 0% but is flagged exempt, so it stays distinct
        // from the nil-rated "GST 0%".
        _db.TaxRates.Add(new TaxRate { CompanyId = companyId, Name = "Exempt", GstPercent = 0m, IsExempt = true });

        // Each tuple is code, name, UQC and decimal places; kilogram and litre allow three
        // decimals, metre two, and the rest only whole quantities.
        foreach (var u in new[]
        {
            ("NOS", "Numbers", "NOS", 0), ("PCS", "Pieces", "PCS", 0),
            ("PKT", "Packets", "PAC", 0), ("BOX", "Box", "BOX", 0),
            ("KG", "Kilogram", "KGS", 3), ("GM", "Gram", "GMS", 0),
            ("LTR", "Litre", "LTR", 3), ("ML", "Millilitre", "MLT", 0),
            ("DOZ", "Dozen", "DOZ", 0), ("BAG", "Bag", "BAG", 0),
            ("BTL", "Bottle", "BTL", 0), ("MTR", "Metre", "MTR", 2),
        })
            _db.Units.Add(new Unit
            {
                CompanyId = companyId,
                Code = u.Item1, Name = u.Item2, Uqc = u.Item3, DecimalPlaces = u.Item4,
            });
    }
}

/// <summary>
/// Allocates the next document number for a branch, node and document type,
/// creating a default series for the node when none exists.
/// </summary>
public sealed class DocumentNumberService
{
    private readonly BririVexDbContext _db;
    private readonly NodeIdentity _node;

    public DocumentNumberService(BririVexDbContext db, NodeIdentity node)
    {
        _db = db;
        _node = node;
    }

    /// <summary>
    /// Returns a number that is not yet used by a saved sales or purchase document of this company
    /// and branch. A newly created series is only added to the context, so it is stored when the
    /// caller saves.
    /// </summary>
    public async Task<string> NextAsync(Guid companyId, Guid branchId, DocumentType type,
        DateOnly date, int fyStartMonth, CancellationToken ct)
    {
        // The series must belong to this till as well as the branch and type; ordering by
        // IsDefault descending picks a default series when there are several.
        var series = await _db.DocumentSeries
            .Where(s => s.CompanyId == companyId && s.BranchId == branchId
                        && s.DocumentType == type && s.NodeId == _node.NodeId)
            .OrderByDescending(s => s.IsDefault)
            .FirstOrDefaultAsync(ct);
        if (series is null)
        {
            // The name joins the type and node code, and the number width is five digits.
            series = new DocumentSeries
            {
                CompanyId = companyId,
                BranchId = branchId,
                NodeId = _node.NodeId,
                DocumentType = type,
                Name = $"{type} ({_node.NodeCode})",
                Pattern = DefaultPattern(type),
                Digits = 5,
                IsDefault = true,
            };
            _db.DocumentSeries.Add(series);
        }

        var number = series.Allocate(date, _node.NodeCode, fyStartMonth);

        // Never reuse a number that already exists.
        var guard = 0;
        // A clash can arise when numbers from a series already exist in the database, for example
        // from another source; the loop calls Allocate again until the number is free, up to
        // 100,000 tries.
        while (guard++ < 100_000 &&
               await ExistsAsync(companyId, branchId, type, number, ct))
            number = series.Allocate(date, _node.NodeCode, fyStartMonth);

        return number;
    }

    /// <summary>
    /// Sales types are checked against sales documents and purchase types against purchase
    /// documents, with query filters bypassed so hidden rows also count; every other type reports
    /// no clash, so its first allocated number is used.
    /// </summary>
    private Task<bool> ExistsAsync(Guid companyId, Guid branchId, DocumentType type,
        string number, CancellationToken ct) => type switch
    {
        DocumentType.TaxInvoice or DocumentType.Bill or DocumentType.SalesReturn
            or DocumentType.SalesQuote or DocumentType.SalesOrder
            => _db.SalesDocuments.IgnoreQueryFilters().AnyAsync(d =>
                d.CompanyId == companyId && d.BranchId == branchId && d.Number == number, ct),
        DocumentType.Purchase or DocumentType.PurchaseReturn or DocumentType.PurchaseOrder
            => _db.PurchaseDocuments.IgnoreQueryFilters().AnyAsync(d =>
                d.CompanyId == companyId && d.BranchId == branchId && d.Number == number, ct),
        _ => Task.FromResult(false),
    };

    /// <summary>
    /// Sales patterns include {NODE} so tills in one branch get separate number ranges, while
    /// purchase and stock patterns do not. Any other type uses up to three letters of its enum
    /// name, so a type named Receipt would give "REC/{FY}/{SEQ}".
    /// </summary>
    public static string DefaultPattern(DocumentType t) => t switch
    {
        DocumentType.TaxInvoice or DocumentType.Bill => "{NODE}/{FY}/{SEQ}",
        DocumentType.SalesReturn => "SR{NODE}/{FY}/{SEQ}",
        DocumentType.SalesQuote => "Q{NODE}/{FY}/{SEQ}",
        DocumentType.SalesOrder => "SO{NODE}/{FY}/{SEQ}",
        DocumentType.Purchase => "PUR/{FY}/{SEQ}",
        DocumentType.PurchaseReturn => "PR/{FY}/{SEQ}",
        DocumentType.PurchaseOrder => "PO/{FY}/{SEQ}",
        DocumentType.Journal => "AJ/{FY}/{SEQ}",
        DocumentType.StockIssue => "ISS/{FY}/{SEQ}",
        DocumentType.StockReceipt => "INW/{FY}/{SEQ}",
        DocumentType.Repack => "RPK/{FY}/{SEQ}",
        _ => t.ToString()[..Math.Min(3, t.ToString().Length)].ToUpperInvariant() + "/{FY}/{SEQ}",
    };
}

/// <summary>Renders barcode-label templates.</summary>
public static class LabelTemplateRenderer
{
    /// <summary>
    /// The tokens a template may use; Sample supplies a value for each of them.
    /// </summary>
    public static readonly string[] Placeholders =
    {
        "{CODE}", "{NAME}", "{LOCALNAME}", "{BARCODE}", "{MRP}", "{PRICE}", "{WPRICE}",
        "{COST}", "{CIPHER}", "{BATCH}", "{PKD}", "{EXP}", "{SUPPLIER}", "{COMPANY}",
        "{QTY}", "{UNIT}",
    };

    /// <summary>
    /// Encodes the cost, rounded to a whole number, with letters from a ten-letter
    /// cost word: digit 1..9 → letters 1..9, digit 0 → letter 10. Returns an empty
    /// string unless the word has exactly ten letters.
    /// </summary>
    public static string Cipher(decimal cost, string word)
    {
        // Any other length returns an empty string, since digits 1 to 9 and 0 need ten letters.
        if (string.IsNullOrEmpty(word) || word.Length != 10) return "";
        // Rounding goes away from zero, so 89.5 becomes 90 and 89.4 becomes 89; invariant culture
        // keeps the digits the same in every locale.
        var digits = Math.Round(cost, 0, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture);
        // Only digit characters are mapped, so a minus sign is dropped. For cost 90, '9' takes
        // word[8] and '0' takes word[9], giving the ninth and tenth letters in upper case.
        return new string(digits.Where(char.IsDigit)
            .Select(c => word[c == '0' ? 9 : c - '1'])
            .ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Only tokens made of upper-case letters inside braces are matched. A known token with a null
    /// value becomes empty, an unknown token is left as written, and a null body gives an empty
    /// string.
    /// </summary>
    public static string Render(string body, IReadOnlyDictionary<string, string> values)
        => Regex.Replace(body ?? "", @"\{[A-Z]+\}",
            m => values.TryGetValue(m.Value, out var v) ? v ?? "" : m.Value);

    /// <summary>
    /// Builds preview values for every placeholder; the cipher is worked from a cost of 90, so it
    /// is empty unless the word has ten letters.
    /// </summary>
    public static Dictionary<string, string> Sample(string company, string cipherWord) => new()
    {
        ["{CODE}"] = "1001",
        ["{NAME}"] = "PONNI RICE 1KG",
        ["{LOCALNAME}"] = "பொன்னி அரிசி",
        ["{BARCODE}"] = "8901234567890",
        ["{MRP}"] = "110.00",
        ["{PRICE}"] = "105.00",
        ["{WPRICE}"] = "100.00",
        ["{COST}"] = "90.00",
        ["{CIPHER}"] = Cipher(90, cipherWord),
        ["{BATCH}"] = "B001",
        ["{PKD}"] = DateTime.Today.ToString("dd/MM/yy"),
        ["{EXP}"] = DateTime.Today.AddMonths(6).ToString("dd/MM/yy"),
        ["{SUPPLIER}"] = "SUP",
        ["{COMPANY}"] = company,
        ["{QTY}"] = "1",
        ["{UNIT}"] = "NOS",
    };
}
