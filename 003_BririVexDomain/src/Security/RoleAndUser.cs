/*
 * Models logins, roles with per-screen permission flags, and the fixed catalogue of screen keys
 * those permissions name. An AppUser points at one Role through RoleId, and a Role owns a list of
 * RolePermission rows, each naming a Screen key that should appear in Screens.All. AppUser, Role
 * and RolePermission derive from Entity. ScreenDef and Screens are plain static data with no
 * persistence of their own.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Security;

/// <summary>
/// A login. The PIN is kept only as a hash.
/// </summary>
public class AppUser : Entity, ICompanyScoped
{
    /// <summary>
    /// UserName, FullName and Mobile are plain strings; this class sets no uniqueness or format
    /// rule on them.
    /// </summary>
    public Guid CompanyId { get; set; }
    public string UserName { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }

    /// <summary>Owner-created users carry a salted hash of a provisional password; auth prefers <see cref="PinHash"/> when set.</summary>
    public string PasswordHash { get; set; } = "";
    public string? PinHash { get; set; }

    /// <summary>
    /// One role per user; the user's rights are that role's RolePermission rows.
    /// </summary>
    public Guid RoleId { get; set; }

    /// <summary>Branches this user may work at. Owners omit it (= all).</summary>
    public List<Guid> BranchIds { get; set; } = new();

    /// <summary>
    /// The starting screen after login, HomePage.Cashier unless set otherwise.
    /// </summary>
    public HomePage HomePage { get; set; } = HomePage.Cashier;

    /// <summary>
    /// FailedLogins and LockedUntilUtc are stored lockout state; a null LockedUntilUtc means no
    /// lock time is recorded.
    /// </summary>
    public int FailedLogins { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    /// <summary>
    /// IsActive defaults to true, so a newly built user is active unless it is cleared.
    /// </summary>
    public bool MustChangePassword { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Roles replace the legacy bitmask grid: each one is a
/// named set of per-screen view/create/edit/delete/print/export flags. Permissions live in
/// their own bounded table rather than a JSON column.
/// </summary>
public class Role : Entity, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// IsSystem marks a built-in role, the kind the screen-coverage merge described on Screens.All
    /// extends with new keys.
    /// </summary>
    public bool IsSystem { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new role sets no flags until rows are added; each row's RoleId
    /// should match this role's id.
    /// </summary>
    public List<RolePermission> Permissions { get; set; } = new();
}

/// <summary>
/// One screen's flags for one role. All seven booleans default to false, so a flag left unset means
/// the action is not granted. Approve is an extra flag beyond view, create, edit, delete, print and
/// export.
/// </summary>
public class RolePermission : Entity
{
    public Guid RoleId { get; set; }

    /// <summary>A stable screen key, e.g. "sales.pos", "reports.gst" — see <see cref="Screens"/>.</summary>
    public string Screen { get; set; } = "";

    public bool View { get; set; }
    public bool Create { get; set; }
    public bool Edit { get; set; }
    public bool Delete { get; set; }
    public bool Print { get; set; }
    public bool Export { get; set; }
    public bool Approve { get; set; }
}

/// <summary>
/// The screen catalogue — legacy menu mapping. <see cref="LegacyForm"/>
/// is the Delphi form a screen replaced, so coverage is checkable against the 370-form register.
/// </summary>
public sealed record ScreenDef(string Key, string Module, string Title, string? LegacyForm = null,
    string? GrantLike = null);

/// <summary>
/// Keys carry an area prefix such as "sales." or "stock.", but the prefix need not equal Module:
/// stock.* keys sit in Inventory. LegacyForm is not unique, since master.customers and
/// master.suppliers share one value, and some values end in a wildcard. A few entries set GrantLike
/// to another key in this list, such as stock.repack to stock.production, settings.licence to
/// settings.company and settings.update to settings.backup.
/// </summary>
public static class Screens
{
    /// <summary>
    /// A linear, case-sensitive ordinal match over All: Exists("sales.pos") is true,
    /// Exists("Sales.POS") is false, and a null key matches nothing because every entry has a
    /// non-null Key.
    /// </summary>
    public static bool Exists(string key) => All.Any(s => s.Key == key);

    /// <summary>
    /// Every screen in the product. <c>PermissionUpgrader.EnsureAsync</c> merges any key
    /// missing from an existing database into its system roles on every launch, so adding a screen
    /// here is all the migration it needs.
    /// </summary>
    public static readonly IReadOnlyList<ScreenDef> All =
    [
        new("dashboard.admin", "Dashboard", "Owner dashboard", "Home"),
        new("dashboard.counter", "Dashboard", "Counter dashboard", "Dashboard.User_DB"),

        new("master.items", "Masters", "Item master", "Master.Item_Master2"),
        new("master.item-groups", "Masters", "Item groups / categories", "Master.Item_Group_Master"),
        new("master.lookups", "Masters", "Reference lists (brand, size, colour, UOM…)", "Master.Reference_Master"),
        new("master.units", "Masters", "Units & conversions"),
        new("master.tax-rates", "Masters", "GST rates & HSN"),
        new("master.customers", "Masters", "Customers", "Master.Ledger_Master"),
        new("master.suppliers", "Masters", "Suppliers", "Master.Ledger_Master"),
        new("master.accounts", "Masters", "Ledger accounts", "Master.Sub_Ledger_Master"),
        new("master.account-groups", "Masters", "Account groups", "Master.Group_Master"),
        new("master.employees", "Masters", "Employees / salesmen", "Master.Employee_Master"),
        new("master.bom", "Masters", "Bill of materials", "Master.BOM_Master"),
        new("master.paymode-bank", "Masters", "Pay mode → bank link", "Master.Pay_Mode_Link"),
        new("master.schemes", "Masters", "Offers & schemes"),
        new("master.price-update", "Masters", "Bulk price update / rate levels", "Common_Data.Rate_Master"),

        new("sales.pos", "Sales", "POS billing", "Sales.Super_Market_Sales"),
        new("sales.register", "Sales", "Sales register", "Sales.Retail_Sales_Details"),
        new("sales.return", "Sales", "Sales return / credit note", "Sales.Sales_Retrun"),
        new("sales.return-register", "Sales", "Sales return register", "Sales.Sales_Return_Details"),
        new("sales.quotation", "Sales", "Quotation", "Sales.Quotation"),
        new("sales.quotation-register", "Sales", "Quotation register", "Sales.Quotation_Details"),
        new("sales.order", "Sales", "Sales order / home delivery"),
        new("sales.held-bills", "Sales", "Held bills", "Common_Data.Hold_Bill"),
        new("sales.reprint", "Sales", "Reprint / edit bills", "Common_Data.Reprint_Sales"),
        new("sales.collection", "Sales", "Payment collection", "Common_Data.Sales_Print1"),
        new("sales.cash-session", "Sales", "Shift open/close & denomination", "Report.Daybook_Collection"),
        new("sales.loyalty", "Sales", "Loyalty customers", "Sales.Customer_Details"),

        new("purchase.entry", "Purchase", "Purchase entry (GRN)", "Purchase.Direct_Purchase"),
        new("purchase.register", "Purchase", "Purchase register", "Purchase.Direct_Purchase_Details"),
        new("purchase.return", "Purchase", "Purchase return / debit note", "Purchase.Purchase_Return"),
        new("purchase.return-register", "Purchase", "Purchase return register", "Purchase.Purchase_Return_Details"),
        new("purchase.order", "Purchase", "Purchase order", "Print_Purchase_Order"),
        new("purchase.item-lines", "Purchase", "Purchase item lines", "Purchase.Purchase_Item_Details"),
        new("purchase.barcode-print", "Purchase", "Barcode label printing",
            "Purchase.Barcode_Print"),

        new("stock.adjustment", "Inventory", "Stock adjustment", "Sales.Stock_Adjustment"),
        new("stock.physical", "Inventory", "Physical stock verification", "Sales.Stock_Adj"),
        new("stock.damage", "Inventory", "Damage / expiry entry", "Damage_Entry"),
        new("stock.transfer", "Inventory", "Branch stock transfer"),
        new("stock.production", "Inventory", "Production / repacking", "Purchase.Production_Entry"),
        new("stock.repack", "Inventory", "Repacking (bulk to packs) and repacking details",
            GrantLike: "stock.production"),

        new("accounts.receipt", "Accounts", "Customer receipt", "Accounts.Receipt_Details_New"),
        new("accounts.payment", "Accounts", "Supplier payment", "Accounts.Payment_Details_New"),
        new("accounts.expense", "Accounts", "Expense entry", "Accounts.Expense_Details"),
        new("accounts.income", "Accounts", "Income entry", "Accounts.Income_Details"),
        new("accounts.voucher", "Accounts", "Receipt/payment voucher", "Accounts.Voucher_Details"),
        new("accounts.journal", "Accounts", "Journal / adjustment", "Accounts.Adjustment_Entry"),
        new("accounts.contra", "Accounts", "Contra", "Accounts.Contra_Details"),
        new("accounts.bank-reco", "Accounts", "Bank reconciliation", "Accounts.BankReccon_Entry"),

        new("reports.mis", "Reports", "MIS hub", "Report.Report_Master"),
        new("reports.sales", "Reports", "Sales reports (bill/item/day/month/year/salesman/customer/category)",
            "Report_Sales.*"),
        new("reports.purchase", "Reports", "Purchase reports", "Report_Purchase.*"),
        new("reports.batch-track", "Reports", "Batch tracking", "Report.Track_Report"),
        new("reports.stock", "Reports", "Stock reports (current, category, movement, min stock, expiry, slow/fast)",
            "Report.Stock_Report"),
        new("reports.gst", "Reports", "GST: GSTR-1, GSTR-3B, HSN summary, tax registers", "Report.SalesTax"),
        new("reports.outstanding", "Reports", "Outstanding & ageing", "Report.Outstanding"),
        new("reports.ledger", "Reports", "Party / account ledger", "Report.Party_Ledger"),
        new("reports.cash-book", "Reports", "Cash book / bank book / day book", "Report.Cash_Book"),
        new("reports.settlement", "Reports", "Cash settlement report", "Report_Sales.Settlement_Report"),
        new("reports.finance", "Reports", "Trial balance, P&L, balance sheet", "Report.Finance_Report"),
        new("reports.audit", "Reports", "Audit log"),

        new("settings.company", "Settings", "Company & branches", "Master.Company_Master"),
        new("settings.users", "Settings", "Users", "Master.User_Master"),
        new("settings.roles", "Settings", "Roles & rights", "Setting.Rights_Master"),
        new("settings.series", "Settings", "Document numbering", "Seraial_No_Settings"),
        new("settings.preferences", "Settings", "Preferences & field settings", "Master.Variable_Settings"),
        new("settings.printers", "Settings", "Printers, label templates, scale", "Master.Printer_Settings"),
        new("settings.messaging", "Settings", "SMS / WhatsApp / e-mail", "Setting.SMS_Settingsss"),
        new("settings.ledger-mapping", "Settings", "Default posting accounts", "Setting.Ledger_Setting"),
        new("settings.terminals", "Settings", "Counters & sync status"),
        new("settings.licence", "Settings", "Licence, trial and PCs", GrantLike: "settings.company"),
        new("settings.update", "Settings", "Software update", GrantLike: "settings.backup"),
        new("settings.backup", "Settings", "Backup & restore"),
        new("settings.import", "Settings", "Import (Excel / legacy BririVex DB)")
    ];
}
