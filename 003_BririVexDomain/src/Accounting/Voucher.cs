/*
 * Holds an accounting voucher, its debit / credit entries and the voucher types. Posting services
 * write one voucher per document (SourceDocumentId names it); manual vouchers (payment, receipt,
 * contra, journal, expense, income) have none. The entries of a posted voucher balance: debits
 * equal credits.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Accounting;

/// <summary>A voucher (journal entry) of a branch.</summary>
public class Voucher : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public VoucherType Type { get; set; }
    public string Number { get; set; } = "";
    public DateOnly Date { get; set; }
    public DocumentStatus Status { get; set; }

    /// <summary>The sales, purchase, stock or cash-session document this voucher posts; null for a manual voucher.</summary>
    public Guid? SourceDocumentId { get; set; }

    /// <summary>The party a receipt or payment settles with; null otherwise.</summary>
    public Guid? PartyId { get; set; }

    /// <summary>A voucher-category <see cref="Catalog.Lookup"/> row, for expenses and incomes.</summary>
    public Guid? CategoryId { get; set; }
    public string? Narration { get; set; }
    public string? Reference { get; set; }
    public string? Remarks { get; set; }
    public string? CancelReason { get; set; }
    public List<VoucherEntry> Entries { get; set; } = new();
}

/// <summary>One debit or credit line of a voucher.</summary>
public class VoucherEntry : Entity
{
    public Guid VoucherId { get; set; }
    public Guid AccountId { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    public string? Narration { get; set; }

    /// <summary>How money moved on a cash / bank line ("Cash", "Card", "BankTransfer" …), with the cheque or reference number and date.</summary>
    public string? PaymentMode { get; set; }
    public string? InstrumentNo { get; set; }
    public DateOnly? InstrumentDate { get; set; }

    /// <summary>The date the bank cleared this line (bank reconciliation); null while uncleared.</summary>
    public DateOnly? ClearedOn { get; set; }
}

public enum VoucherType
{
    Sales,
    Purchase,

    /// <summary>A sales return.</summary>
    CreditNote,

    /// <summary>A purchase return.</summary>
    DebitNote,
    Receipt,
    Payment,
    Contra,
    Journal,
    Expense,
    Income,

    /// <summary>A stock adjustment.</summary>
    Stock
}
