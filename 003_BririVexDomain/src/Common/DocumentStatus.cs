/*
 * The life-cycle state of every document and voucher: a held (draft) bill, a posted document that
 * is in stock and the books, and a cancelled one that has been reversed. Quotations and orders are
 * told apart by their kind, not by their status.
 */
namespace BririVex.Domain.Common;

public enum DocumentStatus
{
    /// <summary>Saved but not posted, e.g. a held POS bill; it has no number from a series.</summary>
    Draft,

    /// <summary>Live: posted to stock and the books.</summary>
    Posted,

    /// <summary>Cancelled (voided); its stock and ledger effects have been reversed.</summary>
    Cancelled
}
