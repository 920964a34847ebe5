/*
 * Reads per-company settings stored as text and picks the most specific scope: a row for the given
 * node, else a branch row with no node, else the company-wide row with neither. When no row
 * applies, the value comes from the static Defaults table, then SettingsCatalog.Find, then an
 * empty string. The bool and decimal getters wrap GetAsync and parse its text, so they share the
 * same fallback chain. Keys holds the key strings that both callers and Defaults use.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Typed settings read with a three-level fallback: node → branch → company. Sales and loyalty features
/// consult this rather than hard-coded assumptions. All values are stored as text; the typed getters parse.
/// </summary>
public sealed class SettingsService
{
    private readonly BririVexDbContext _db;

    public SettingsService(BririVexDbContext db) => _db = db;

    public async Task<string?> GetAsync(Guid companyId, string key, Guid? branchId = null, Guid? nodeId = null)
    {
        // One query loads every scope's row for this company and key, and the scope choice below
        // happens in memory. Resolving a value never costs more than one round trip.
        var rows = await _db.Settings.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.Key == key)
            .ToListAsync();

        // A node match does not check BranchId, but a branch match needs NodeId to be null, so a
        // node row is never mistaken for a branch-wide one. Example: nodeId and branchId are both
        // given, there is no node row, and there is a branch row with value "false" and a company
        // row with "true"; the result is "false".
        var match = rows.FirstOrDefault(s => nodeId.HasValue && s.NodeId == nodeId)
                    ?? rows.FirstOrDefault(s => branchId.HasValue && s.BranchId == branchId && s.NodeId == null)
                    ?? rows.FirstOrDefault(s => s.BranchId == null && s.NodeId == null);             // node is optional scope — fall back to branch, then company
        // Defaults wins over the catalog's default, and a key unknown to both comes back as "".
        // The typed getters then turn that "" into false or 0.
        return match?.Value ?? (Defaults.TryGetValue(key, out var fallback) ? fallback : SettingsCatalog.Find(key)?.Default ?? "");
    }

    /// <summary>
    /// Text that is empty or does not parse counts as false, so a missing or misspelled value
    /// disables the feature. bool.TryParse ignores case, so "True" and "true" both count as true.
    /// </summary>
    public async Task<bool> GetBoolAsync(Guid companyId, string key, Guid? branchId = null, Guid? nodeId = null)
        => bool.TryParse(await GetAsync(companyId, key, branchId, nodeId), out var v) && v;

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every machine culture, whereas a comma
    /// decimal such as "0,5" does not parse as one half. Any failure yields 0m. Example:
    /// LoyaltyRupeesPerPoint resolves to "100", so the result is 100m.
    /// </summary>
    public async Task<decimal> GetDecimalAsync(Guid companyId, string key, Guid? branchId = null, Guid? nodeId = null)
        => decimal.TryParse(await GetAsync(companyId, key, branchId, nodeId),
               System.Globalization.NumberStyles.Number,
               System.Globalization.CultureInfo.InvariantCulture,
               out var v) ? v : 0m;

    /// <summary>
    /// The company-level bill print options the reprint dialog reads: whether the GST (formerly
    /// VAT) slab table and the total quantity print on the bill.
    /// </summary>
    public async Task<(bool ShowVatInBill, bool PrintShowQty)> GetOptionsAsync(Guid companyId)
        => (await GetBoolAsync(companyId, Keys.ReceiptPrintGstSlab), await GetBoolAsync(companyId, Keys.PrintShowQty));

    /// <summary>Built-in fallbacks when a key is unset everywhere (the DB seed normally covers this).</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults = new Dictionary<string, string>
    {
        [Keys.PrintAfterSave] = "true",
        [Keys.CollectPaymentAfterSave] = "true",
        [Keys.ParcelSlip] = "false",
        [Keys.SalesmanPerLine] = "false",
        [Keys.ShowDiscountColumns] = "true",
        [Keys.LoyaltyEnabled] = "true",
        [Keys.LoyaltyRupeesPerPoint] = "100",
        [Keys.LoyaltyPointValue] = "1",          // 1 point = ₹1 off
        [Keys.BlockNegativeStock] = "false",
        [Keys.BlockSaleAboveMrp] = "true",      // 'Block Sales Above Rate': the frozen MRP is a hard ceiling
        [Keys.Rounding] = "NearestRupee",
        [Keys.ReceiptPrintGstSlab] = "true",     // per-slab GST section in the receipt footer
        [Keys.ReceiptLogo] = "false",            // print the company logo at the top
        [Keys.ReceiptSavingsText] = "Your savings today",
        [Keys.ReceiptFooter1] = "Thank you. Visit again!",
        [Keys.ReceiptFooter2] = "",
        [Keys.ReceiptLocalNames] = "false",      // item lines use local-language names when present
        [Keys.ScalePrefix] = "21",               // the scale barcode's weight/qty prefix digits
        [Keys.ScaleValueKind] = "WeightGrams",   // WeightGrams | PricePaise — weigh machines in sales
        [Keys.CreditNeedsCustomer] = "true",     // Save becomes Save & Next until a customer is attached
        [Keys.ReceiptWidthMm] = "80",            // normal print receipt paper width in mm
        [Keys.ReceiptCopies] = "1",              // how many copies the print receipt auto-prints
        [Keys.PrintTitle] = "true",              // the bill title line (TAX INVOICE, QUOTATION…)
        [Keys.PrintHeader] = "Show",             // Show | Hide — the letterhead lines at the top of the bill
        [Keys.PrintCustomerHeader] = "true",     // the customer block under the header
        [Keys.PrintShowQty] = "true",            // the total quantity line at the foot of the bill
    };

    /// <summary>Well-known keys used by the sales flows — single source of truth for the strings.</summary>
    public static class Keys
    {
        public const string PrintAfterSave = "sales.printAfterSave";
        public const string CollectPaymentAfterSave = "sales.collectPayment";
        public const string ParcelSlip = "sales.parcelSlip";
        /// <summary>Whether the bill grid shows the Salesman column.</summary>
        public const string SalesmanPerLine = "sales.salesmanPerLine";
        public const string ShowDiscountColumns = "sales.showDiscount";
        public const string LoyaltyEnabled = "loyalty.enabled";
        public const string LoyaltyRupeesPerPoint = "loyalty.rupeesPerPoint";
        public const string LoyaltyPointValue = "loyalty.pointValue";
        public const string BlockNegativeStock = "stock.blockNegative";
        public const string BlockSaleAboveMrp = "sales.blockAboveMrp";
        public const string Rounding = "sales.rounding";
        public const string ReceiptPrintGstSlab = "print.gstSlab";
        public const string ReceiptLogo = "print.logo";
        public const string ReceiptSavingsText = "print.savingsText";
        public const string ReceiptFooter1 = "print.footer1";
        public const string ReceiptFooter2 = "print.footer2";
        public const string ReceiptLocalNames = "print.localNames";
        public const string ScalePrefix = "scale.prefix";
        public const string ScaleValueKind = "scale.valueKind";
        public const string CreditNeedsCustomer = "sales.creditNeedsCustomer";
        public const string ReceiptWidthMm = "print.receiptWidth";
        public const string ReceiptCopies = "print.copies";
        public const string PrintTitle = "print.title";
        public const string PrintHeader = "print.header";
        public const string PrintCustomerHeader = "print.customerHeader";
        public const string PrintShowQty = "print.showQty";
        /// <summary>
        /// PrintLayout and LabelLayout have no entry in Defaults, so when unset they resolve
        /// through SettingsCatalog.Find and otherwise come back as "".
        /// </summary>
        public const string PrintLayout = "print.layout";
        /// <summary>Tag-print layout JSON.</summary>
        public const string LabelLayout = "label.layout";

        /// <summary>'Paid by Bank' destination for a tender type, keyed per tender.</summary>
        public static string PayModeBank(string tenderType) => $"paymode.bank.{tenderType}";
    }
}
