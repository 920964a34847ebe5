/*
 * Defines the single immutable row that the sales and purchase report queries fill, one per group
 * key, whatever the grouping dimension. The dimension part (Key, Name, Sub and the optional bill,
 * party and tax labels) says which group a row is, and the measure part holds that group's
 * amounts. As a record with init-only properties, a row is set once when it is built and copied
 * with a with-expression to change a value. Two rows compare equal only when every property
 * matches. Key and Name default to an empty string, so they are never null even when a builder
 * leaves them unset.
 */
namespace BririVex.Infrastructure.Services.Reports;

/// <summary>
/// One row of the "select set" behind the lists & summaries of the Sales Report and the
/// Purchase Report. A single row shape serves every
/// dimension — Date / Item / Category / Customer / PaymentMode / GST / Bill / Profit — and
/// every measure; only the group key (<see cref="Key"/> / <see cref="Name"/> /
/// <see cref="Sub"/>) differs per dimension, so the <c>Pivot</c> runs on one shared shape.
/// <see cref="Bills"/> is carried here (COUNT of distinct bills per key) because it
/// belongs to the measure set, not the dimension set (the measures hold a COUNT of
/// distinct bills). <c>Profit</c> is carried as NET PROFIT.
/// </summary>
public sealed record TradeRow
{
    // ---- the dimension (GROUP BY key) --------------------------------------

    /// <summary>The group key rendered as a string — documentId / itemId / categoryId /
    /// partyId / payMode as TEXT, a date for the Date dimension, the GST rate, a
    /// <c>"{itemId}|{rate}"</c> composite for <c>ItemGst</c>.</summary>
    public string Key { get; init; } = "";

    /// <summary>The group's display label — bill number+date, item name, category name,
    /// party name, payment-mode name, HSN code.</summary>
    public string Name { get; init; } = "";

    /// <summary>The group's secondary label (the party mobile for a Bill key, the barcode
    /// for an Item key, …) — null when the dimension has none.</summary>
    public string? Sub { get; init; }

    /// <summary>The Bill dimension's document id; null on every other dimension.</summary>
    public System.Guid? DocumentId { get; init; }

    /// <summary>Bill number — for a Bill group (paired with <see cref="Date"/>) or the
    /// Purchase Report's Inv column (the supplier's own invoice number).</summary>
    public string? Number { get; init; }

    /// <summary>Posting date — the Date dimension's key, or a Bill group's date.</summary>
    public System.DateOnly? Date { get; init; }

    /// <summary>Document kind — sales or returns, for a Bill group in the Sales Report
    /// (the Returns row tint).</summary>
    public string? Kind { get; init; }

    /// <summary>
    /// A Bill group's party (customer), or a Purchase Bill group's purchase mode —
    /// <c>"Purchase"</c>/<c>"Credit"</c> — which the Purchase Report shows as its own
    /// column. Null when the dimension carries neither.
    /// </summary>
    public string? Party { get; init; }

    /// <summary>The customer's mobile phone — shown as the Bill dimension's sub-line.</summary>
    public string? Mobile { get; init; }

    /// <summary>The customer's GSTIN — the B2B filter.</summary>
    public string? Gstin { get; init; }

    /// <summary>The user name that recorded the bill. Also the Purchase Report's
    /// Billed-by column.</summary>
    public string? User { get; init; }

    /// <summary>For an Item group — the SKU's category name — and for the
    /// <c>ItemGst</c> dimension — each line's own resolved GST category name.
    /// For the Purchase Report — the Category column. Null when none
    /// was resolved.</summary>
    public string? Category { get; init; }

    /// <summary>For an Item group, the ItemGst dimension and the Category
    /// dimension's <b>Bill-wise</b> mode — the SKU's HSN code.
    /// For the Purchase Report — the selected line's own HSN code.</summary>
    public string? Hsn { get; init; }

    /// <summary>The group's GST rate (%) — the Tax Type dimension, and the ItemGst
    /// dimension's rate axis. On the Purchase Report the selected line's own GST
    /// rate, the "GST %" column.</summary>
    public decimal? GstPercent { get; init; }

    /// <summary>The group's bill count: for a Bill key every
    /// group is one bill (1); for the other dimensions a bill is counted at most once per
    /// group.</summary>
    public int Bills { get; init; }

    // ---- measures (signed: sales +, returns −) ----------------------

    public decimal Qty { get; init; }

    /// <summary>Subtotal (NOT GrossAmt).</summary>
    public decimal Gross { get; init; }

    /// <summary>
    /// Like every decimal measure here, it defaults to 0, so a dimension whose query never sets it
    /// shows zero rather than null.
    /// </summary>
    public decimal Discount { get; init; }

    /// <summary>
    /// Held as its own value beside Gross and Discount; nothing in the record derives it from them,
    /// so whoever builds the row decides how they relate.
    /// </summary>
    public decimal Taxable { get; init; }

    /// <summary>
    /// Cgst, Sgst and Igst are separate fields, so one row can carry an intra-state split, an
    /// inter-state amount or both; the record does not check which applies.
    /// </summary>
    public decimal Cgst { get; init; }

    /// <summary>
    /// Set independently of Cgst; no code here pairs the two or compares them.
    /// </summary>
    public decimal Sgst { get; init; }

    /// <summary>
    /// Stays 0 on a row whose builder only fills the Cgst and Sgst pair, because of the decimal
    /// default.
    /// </summary>
    public decimal Igst { get; init; }

    /// <summary>
    /// Kept apart from the three GST parts; Tax is the stored total, not a sum this record takes
    /// over these four fields.
    /// </summary>
    public decimal Cess { get; init; }

    /// <summary>Per-component tax total — the view's stored TaxAmount.</summary>
    public decimal Tax { get; init; }

    /// <summary>
    /// Its own measure; the record does not fold it into Net or Tax.
    /// </summary>
    public decimal RoundOff { get; init; }

    /// <summary>Net Amount.</summary>
    public decimal Net { get; init; }

    /// <summary>Stock cost — SUM(COGSAmount) from the view (the signed
    /// cost absorbed by sales; <b>NOT Qty × CostPriceSnapshot</b>).</summary>
    public decimal Cost { get; init; }

    /// <summary>
    /// Net profit — the view's <c>GrossProfitAmount</c> carried verbatim.
    /// </summary>
    public decimal Profit { get; init; }

    /// <summary>
    /// Never computed here from Profit and Net, so a row built without it reads 0 even when Profit
    /// is nonzero.
    /// </summary>
    public decimal ProfitPercent { get; init; }

    /// <summary>Paid / Due — SUM(PartyValue = 0 ? Net : PartyPaidAmount /
    /// PartyReceivedAmount).</summary>
    public decimal Paid { get; init; }

    /// <summary>
    /// Nothing here derives Due from Net minus Paid, so the builder sets both, and a row that omits
    /// Due shows 0 owed.
    /// </summary>
    public decimal Due { get; init; }
}
