/*
 * Defines every setting the app offers and checks values typed for them on the Settings screens.
 * Each setting is a SettingDef record giving its key, screen id, group, label, kind, default and
 * optional choices or numeric limits. All lists them in display order, and the K constants let
 * other code refer to keys without retyping the strings. Find looks a definition up by key, and
 * DefaultOf and Normalise build on it. Normalise turns raw input into a stored string or a
 * readable error message. Nothing here holds mutable state: the list is built once when the static
 * class is first used.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// The catalogue of every setting the app honours. A setting with a key but no catalogue entry can be
/// stored (good for plug-ins / future changes) yet shown nowhere; an entry with no consumer is a bug.
///
/// Key naming: "screen.setting" (lower camel), e.g. sales.printAfterSave, label.defaultSize.
/// </summary>
public sealed record SettingDef(
    string Key,
    string Screen,          // SettingsCatalog.Variables | Printer | Messaging | Backup
    string Group,           // tab heading
    string Label,           // settings label text
    SettingKind Kind,
    string Default,
    string? Help = null,
    string[]? Options = null,   // for Select
    bool BranchOverride = true, // can a branch override this? (secrets / URLs are business-wide)
    decimal? Min = null,
    decimal? Max = null);

/// <summary>
/// Stateless holder for the screen ids, key constants and the catalogue list, so any caller can use
/// it without an instance or setup.
/// </summary>
public static class SettingsCatalog
{
    /// <summary>
    /// Screen ids are the values stored in SettingDef.Screen, and each entry in All carries one of
    /// these four.
    /// </summary>
    public const string Variables = "variables";
    public const string Printer = "printer";
    /// <summary>
    /// The constant is named Messaging but its value is "sms", so any comparison against a stored
    /// screen id must use this string and not "messaging".
    /// </summary>
    public const string Messaging = "sms";     // SMS / WhatsApp / e-mail share the "sms" backend screen id
    public const string Backup = "backup";

    /// <summary>
    /// Key constants must stay identical to the Key strings in All, because Find does an exact,
    /// case-sensitive match and a mistyped constant would find nothing.
    /// </summary>
    public static class K
    {
        public const string LabelDefaultSize = "label.defaultSize";
        public const string LabelCostCipher = "label.costCipher";
        /// <summary>
        /// Several keys are declared per line, and every value still follows the screen.setting
        /// pattern, for example sms.urlTemplate.
        /// </summary>
        public const string SmsEnabled = "sms.enabled", SmsMethod = "sms.method", SmsUrl = "sms.urlTemplate", SmsSender = "sms.senderId",
            SmsApiKey = "sms.apiKey", SmsDlt = "sms.dltTemplateId", SmsBill = "sms.billTemplate", SmsReceipt = "sms.receiptTemplate",
            SmsReminder = "sms.reminderTemplate";
        public const string WaEnabled = "whatsapp.enabled", WaMode = "whatsapp.mode", WaUrl = "whatsapp.apiUrl", WaApiKey = "whatsapp.apiKey",
            WaBill = "whatsapp.billTemplate";
        public const string MailEnabled = "email.enabled", MailHost = "email.smtpHost", MailPort = "email.smtpPort", MailSsl = "email.ssl",
            MailUser = "email.user", MailPassword = "email.password", MailFrom = "email.from";
        public const string BackupAuto = "backup.autoDaily", BackupKeep = "backup.keepCount";
        /// <summary>
        /// The five business-feature switches are all Bool settings on the Variables screen,
        /// defaulting to "true" so every feature is on until a shop turns it off.
        /// </summary>
        public const string FeatureWholesale = "feature.wholesale", FeatureBoxPack = "feature.boxPack",
            FeatureBatchExpiry = "feature.batchExpiry", FeatureFreeQty = "feature.freeQty", FeatureRateLevels = "feature.rateLevels";
        /// <summary>
        /// Lists the feature keys in the same order as their catalogue entries, so code can walk
        /// every feature switch without naming each one.
        /// </summary>
        public static readonly string[] Features =
            { FeatureWholesale, FeatureBoxPack, FeatureBatchExpiry, FeatureFreeQty, FeatureRateLevels };
    }

    /// <summary>
    /// Entries use positional arguments after Label, Kind and Default in the order Help, Options,
    /// BranchOverride, Min, Max. For example, print.copies passes null, null, true, 1, 5, which
    /// means no help text, no options, branch-overridable, and a range of 1 to 5. Messaging
    /// connection and backup entries pass false for BranchOverride, so they are business-wide. The
    /// SMS and WhatsApp template entries omit it, so they stay overridable.
    /// </summary>
    public static readonly IReadOnlyList<SettingDef> All = new[]
    {
        // ---------------- Billing ----------------
        new SettingDef("sales.printAfterSave", Variables, "Billing", "Print bill after save", SettingKind.Bool, "true",
            "Legacy Pre_Bill: open the print dialog as soon as a bill is saved."),
        new SettingDef("sales.collectPayment", Variables, "Billing", "Payment collection popup", SettingKind.Bool, "true",
            "Legacy Salse_Collection: show the tender / change window before saving."),
        new SettingDef("sales.parcelSlip", Variables, "Billing", "Print parcel / token slip", SettingKind.Bool, "false",
            "Legacy Parcel_Slip (Bill_Format R1)."),
        new SettingDef("sales.salesmanPerLine", Variables, "Billing", "Salesman entry per line", SettingKind.Bool, "false",
            "Legacy Sales_Man_Entry: ask for the salesman on each bill line."),
        new SettingDef("sales.showDiscount", Variables, "Billing", "Show discount columns", SettingKind.Bool, "true",
            "Legacy Dicount: discount % / amount columns in the billing grid."),
        new SettingDef("sales.blockAboveMrp", Variables, "Billing", "Block selling above MRP", SettingKind.Bool, "true",
            "Stops a price higher than the printed MRP (legal requirement)."),
        new SettingDef("sales.rounding", Variables, "Billing", "Bill rounding", SettingKind.Select, "NearestRupee",
            "How the bill total is rounded; the difference posts to the Round Off ledger.",
            new[] { "None", "NearestRupee", "NearestFiftyPaise", "Up", "Down" }),
        new SettingDef("sales.creditNeedsCustomer", Variables, "Billing", "Credit sale needs customer", SettingKind.Bool, "true",
            "A credit (unpaid) bill must have a customer name and mobile."),
        new SettingDef("loyalty.enabled", Variables, "Loyalty", "Loyalty points enabled", SettingKind.Bool, "true",
            "Legacy Points: customers earn points on every bill."),
        new SettingDef("loyalty.rupeesPerPoint", Variables, "Loyalty", "Rupees per point", SettingKind.Number, "100",
            "One point is earned for every this many rupees of net bill value (legacy: ₹100).", null, true, 1),
        new SettingDef("loyalty.pointValue", Variables, "Loyalty", "Value of one point (₹)", SettingKind.Number, "1",
            "Rupee value of one point when redeemed as a tender.", null, true, 0),

        // ---------------- Business features (turn off what this shop doesn't use) ----------------
        new SettingDef(K.FeatureWholesale, Variables, "Business features", "Wholesale trade", SettingKind.Bool, "true",
            "Wholesale rate / margin columns, wholesale billing mode (F7) and wholesale price fields. Turn off for retail-only shops."),
        new SettingDef(K.FeatureBoxPack, Variables, "Business features", "Buy in boxes / packs", SettingKind.Bool, "true",
            "Purchase in boxes: Pcs per box, Per pack and Box rate columns. Off = enter quantity and rate per piece only."),
        new SettingDef(K.FeatureBatchExpiry, Variables, "Business features", "Batch and expiry", SettingKind.Bool, "true",
            "Batch No and Expiry columns in purchase. Off for shops that do not track batches."),
        new SettingDef(K.FeatureFreeQty, Variables, "Business features", "Free quantity (schemes)", SettingKind.Bool, "true",
            "Free / scheme quantity column in purchase."),
        new SettingDef(K.FeatureRateLevels, Variables, "Business features", "Extra rate levels", SettingKind.Bool, "true",
            "Rate Level 1–3, parcel rate and labour cost in Item Master."),
        new SettingDef("stock.blockNegative", Variables, "Stock", "Block negative stock", SettingKind.Bool, "false",
            "Do not allow billing an item when the stock would go below zero."),

        // ---------------- Printing ----------------
        new SettingDef("print.gstSlab", Printer, "Printing", "GST slab table on bill", SettingKind.Bool, "true",
            "Legacy GST: print the tax-rate-wise summary on the receipt."),
        new SettingDef("print.logo", Printer, "Printing", "Print logo on bill", SettingKind.Bool, "false", "Legacy Logo."),
        new SettingDef("print.localNames", Printer, "Printing", "Local (any language) item names on bill", SettingKind.Bool, "false",
            "Print the local (Tamil) name instead of the English item name."),
        new SettingDef("print.savingsText", Printer, "Printing", "Savings line text", SettingKind.Text, "Your savings today",
            "Legacy Saving_text: shown with MRP total − net amount. Leave empty to hide."),
        new SettingDef("print.footer1", Printer, "Printing", "Bill footer line 1", SettingKind.Text, "Thank you. Visit again!"),
        new SettingDef("print.footer2", Printer, "Printing", "Bill footer line 2", SettingKind.Text, ""),
        new SettingDef("print.title", Printer, "Printing", "Bill title line", SettingKind.Bool, "true",
            "The title at the top of the bill (TAX INVOICE, QUOTATION…)."),
        new SettingDef("print.header", Printer, "Printing", "Letterhead lines", SettingKind.Select, "Show",
            "The shop's letterhead lines at the top of the bill.", new[] { "Show", "Hide" }),
        new SettingDef("print.customerHeader", Printer, "Printing", "Customer block", SettingKind.Bool, "true",
            "The customer block under the header."),
        new SettingDef("print.showQty", Printer, "Printing", "Total quantity line", SettingKind.Bool, "true",
            "The total quantity line at the foot of the bill."),
        new SettingDef("scale.prefix", Variables, "Scale", "Scale barcode prefix", SettingKind.Text, "21",
            "First two digits of barcodes printed by the weighing scale (e.g. 21–29)."),
        new SettingDef("scale.valueKind", Variables, "Scale", "Scale barcode carries", SettingKind.Select, "WeightGrams",
            "Whether the 5 value digits are the weight in grams or the price in paise.",
            new[] { "WeightGrams", "PricePaise" }),
        new SettingDef("print.receiptWidth", Printer, "Receipt", "Receipt paper width (mm)", SettingKind.Select, "80",
            "Thermal roll width.", new[] { "58", "80" }),
        new SettingDef("print.copies", Printer, "Receipt", "Copies per bill", SettingKind.Number, "1", null, null, true, 1, 5),
        new SettingDef("label.defaultSize", Printer, "Labels", "Default label size", SettingKind.Select, "50x25",
            "Legacy 25×25 / 50×25 / 50×50 rolls.", new[] { "25x25", "38x25", "50x25", "50x38", "50x50", "100x50" }),
        new SettingDef("label.costCipher", Printer, "Labels", "Cost cipher word (10 letters)", SettingKind.Text, "",
            "Letters for digits 1-2-3-4-5-6-7-8-9-0 used by the {CIPHER} placeholder to print the cost in code."),
        new SettingDef("print.layout", Printer, "Design", "Bill design", SettingKind.TextArea, "", "Edited on the Bill design tab."),
        new SettingDef("label.layout", Printer, "Design", "Label design", SettingKind.TextArea, "", "Edited on the Barcode labels tab."),

        // ---------------- SMS ----------------
        new SettingDef("sms.enabled", Messaging, "SMS", "SMS enabled", SettingKind.Bool, "false", null, null, false),
        new SettingDef("sms.method", Messaging, "SMS", "Request method", SettingKind.Select, "GET",
            "Most Indian DLT gateways use HTTP GET.", new[] { "GET", "POST" }, false),
        new SettingDef("sms.urlTemplate", Messaging, "SMS", "Gateway URL template", SettingKind.TextArea, "",
            "Placeholders: {mobile} {message} {sender} {apikey} {dlttemplateid}. " +
            "Example: https://gateway/api?key={apikey}&to={mobile}&msg={message}&sender={sender}&tid={dlttemplateid}", null, false),
        new SettingDef("sms.senderId", Messaging, "SMS", "Sender ID", SettingKind.Text, "", "6-letter DLT header.", null, false),
        new SettingDef("sms.apiKey", Messaging, "SMS", "API key", SettingKind.Secret, "", "Stored on the server and never shown again.", null, false),
        new SettingDef("sms.dltTemplateId", Messaging, "SMS", "DLT template id", SettingKind.Text, "", null, null, false),
        new SettingDef("sms.billTemplate", Messaging, "Templates", "Bill message", SettingKind.TextArea,
            "Dear {name}, thank you for shopping at {company}. Bill {billno} dated {date} for Rs.{amount}. Points: {points}.",
            "Placeholders: {name} {mobile} {company} {billno} {date} {amount} {points} {savings}"),
        new SettingDef("sms.receiptTemplate", Messaging, "Templates", "Receipt message", SettingKind.TextArea,
            "Dear {name}, received Rs.{amount} on {date} (ref {billno}). Balance Rs.{balance}. - {company}",
            "Placeholders: {name} {company} {billno} {date} {amount} {balance}"),
        new SettingDef("sms.reminderTemplate", Messaging, "Templates", "Outstanding reminder", SettingKind.TextArea,
            "Dear {name}, your outstanding with {company} is Rs.{balance}. Kindly pay at the earliest.",
            "Placeholders: {name} {company} {balance} {date}"),

        // ---------------- WhatsApp ----------------
        new SettingDef("whatsapp.enabled", Messaging, "WhatsApp", "WhatsApp enabled", SettingKind.Bool, "false", null, null, false),
        new SettingDef("whatsapp.mode", Messaging, "WhatsApp", "Mode", SettingKind.Select, "wa.me",
            "wa.me opens WhatsApp on this PC with the text filled in (legacy); API posts through a Business API provider.",
            new[] { "wa.me", "API" }, false),
        new SettingDef("whatsapp.apiUrl", Messaging, "WhatsApp", "Business API URL template", SettingKind.TextArea, "",
            "Placeholders: {mobile} {message} {apikey}", null, false),
        new SettingDef("whatsapp.apiKey", Messaging, "WhatsApp", "API key / token", SettingKind.Secret, "", null, null, false),
        new SettingDef("whatsapp.billTemplate", Messaging, "Templates", "WhatsApp bill message", SettingKind.TextArea,
            "Hello {name}, thank you for shopping at {company}! Bill {billno} - Rs.{amount}. You saved Rs.{savings} today.",
            "Placeholders: {name} {company} {billno} {date} {amount} {points} {savings}"),

        // ---------------- E-mail ----------------
        new SettingDef("email.enabled", Messaging, "E-mail", "E-mail enabled", SettingKind.Bool, "false", null, null, false),
        new SettingDef("email.smtpHost", Messaging, "E-mail", "SMTP server", SettingKind.Text, "", null, null, false),
        new SettingDef("email.smtpPort", Messaging, "E-mail", "SMTP port", SettingKind.Number, "587", null, null, false, 1, 65535),
        new SettingDef("email.ssl", Messaging, "E-mail", "Use SSL / TLS", SettingKind.Bool, "true", null, null, false),
        new SettingDef("email.user", Messaging, "E-mail", "User name", SettingKind.Text, "", null, null, false),
        new SettingDef("email.password", Messaging, "E-mail", "Password", SettingKind.Secret, "", null, null, false),
        new SettingDef("email.from", Messaging, "E-mail", "From address", SettingKind.Text, "", null, null, false),

        // ---------------- Automatic backup ----------------
        new SettingDef(K.BackupAuto, Backup, "Backup", "Automatic daily backup", SettingKind.Bool, "true",
            "Legacy: a backup is taken once a day (first start of the day).", null, false),
        new SettingDef(K.BackupKeep, Backup, "Backup", "Backups to keep", SettingKind.Number, "30",
            "Older automatic backups are deleted.", null, false, 1, 365),
    };

    /// <summary>
    /// Does a linear, ordinal scan of All and returns the first match. An unknown key gives null,
    /// and if a key were ever listed twice only the earlier entry would be found.
    /// </summary>
    public static SettingDef? Find(string key) => All.FirstOrDefault(d => d.Key == key);

    /// <summary>The catalogue default for a key, falling back to <see cref="SettingsService.Defaults"/>.</summary>
    public static string DefaultOf(string key) =>
        Find(key)?.Default ?? (SettingsService.Defaults.TryGetValue(key, out var d) ? d : "");

    /// <summary>
    /// Validates and normalises a raw UI value against its definition (Bool → true/false,
    /// Number within its min/max, Select must be one of its options). Returns the normalised
    /// value and an error message (null when fine) — used by the Settings screens so a typo is
    /// reported with a message rather than silently stored.
    /// </summary>
    public static (string? value, string? error) Normalise(SettingDef d, string? raw)
    {
        // A null raw value becomes an empty string, and surrounding spaces are dropped before any
        // check. That means stored text values, such as footer lines, never keep leading or
        // trailing blanks.
        var v = (raw ?? "").Trim();
        // Every branch returns a pair where exactly one side is non-null: either the normalised
        // value or the error message. Callers can therefore test error for null alone.
        switch (d.Kind)
        {
            // Text, TextArea and Secret kinds have no case of their own and fall through to the
            // default branch below.
            case SettingKind.Bool:
                // bool.TryParse ignores case, so "TRUE" or " false " normalise to "true" or
                // "false". An empty string, "yes" or "1" fail and produce the Yes or No message.
                return bool.TryParse(v, out var b) ? (b ? "true" : "false", null) : (null, $"{d.Label}: choose Yes or No.");
            case SettingKind.Number:
                // Parsing uses the invariant culture with NumberStyles.Number, so "1,000" is read
                // as 1000 and "-5" is accepted. "1e3", an empty string or a value too large for
                // decimal all fail here.
                if (!decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
                    return (null, $"{d.Label}: enter a number.");
                // Limits are inclusive and only checked when set. For loyalty.rupeesPerPoint,
                // which has Min 1, entering "0" gives "must be at least 1", while "1" passes.
                if (d.Min is { } min && n < min) return (null, $"{d.Label}: must be at least {min}.");
                // For email.smtpPort, with Max 65535, "70000" is rejected here. Settings declared
                // with no Max, such as loyalty.pointValue, accept any size that parsed.
                if (d.Max is { } max && n > max) return (null, $"{d.Label}: must be at most {max}.");
                // The value is re-emitted with invariant formatting, so the stored form never
                // depends on the PC's regional settings. For example, "1,000" is stored as "1000".
                // Decimal keeps its scale, so "2.50" stays "2.50".
                return (n.ToString(CultureInfo.InvariantCulture), null);
            case SettingKind.Select:
                // Options are matched exactly and case-sensitively against the trimmed input, so
                // "get" is refused for sms.method where only "GET" and "POST" are listed. A Select
                // with no options accepts any value. An empty entry fails whenever options exist,
                // because none of them is empty.
                return (d.Options is null || d.Options.Length == 0 || d.Options.Contains(v)) ? (v, null)
                    : (null, $"{d.Label}: '{v}' is not a valid choice.");
            default:
                // The 4000-character ceiling is measured after trimming and covers every text-like
                // kind, including the URL templates, messages and design layouts.
                if (v.Length > 4000) return (null, $"{d.Label}: too long (max 4000 characters).");
                // Cost cipher word: 10 characters, one per digit 1…0.
                if (d.Key == "label.costCipher" && v.Length > 0 && (v.Length != 10 || v.Distinct().Count() != 10))
                    return (null, "Cost cipher must be 10 different letters (one per digit 1…0).");
                // Any other text, including an empty string, is stored as trimmed. For
                // print.savingsText, an empty value is what the help text describes as hiding the
                // line.
                return (v, null);
        }
    }
}
