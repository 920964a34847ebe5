/*
 * The kinds of numbered document, one numbering series per (branch, till, type). The names are
 * shown on the numbering screen and the first letters of a name form the default prefix.
 */
namespace BririVex.Domain.Common;

public enum DocumentType
{
    /// <summary>GST sales invoice (every POS or counter sale that carries tax).</summary>
    TaxInvoice,

    /// <summary>Bill of supply: a sale billed without GST.</summary>
    Bill,
    SalesReturn,
    CreditNote,
    DebitNote,
    SalesQuote,
    SalesOrder,
    DraftSale,
    ReplacementChallan,

    /// <summary>Purchase bill / goods receipt (GRN).</summary>
    Purchase,
    PurchaseReturn,
    PurchaseOrder,
    StockAdjustment,

    /// <summary>Branch transfer sent out; <see cref="StockTransferIn"/> is its receipt at the other branch.</summary>
    StockTransfer,
    StockTransferIn,
    StockIssue,
    StockReceipt,
    Production,
    Repack,
    Receipt,
    Payment,
    Journal,
    Contra,
    Expense,
    Income
}
