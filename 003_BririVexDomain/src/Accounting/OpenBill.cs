/*
 * Holds the bill-wise outstanding of a party: one open bill per credit sale, purchase or opening
 * balance, and the allocations that settle part of it from a voucher. Balance = Amount − Settled.
 */
using BririVex.Domain.Common;

namespace BririVex.Domain.Accounting;

/// <summary>A receivable (customer) or payable (supplier) bill still to be settled.</summary>
public class OpenBill : Entity, IBranchScoped, ICompanyScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public Guid PartyId { get; set; }

    /// <summary>The sales or purchase document; null for an "Opening" bill.</summary>
    public Guid? DocumentId { get; set; }
    public string BillNo { get; set; } = "";
    public DateOnly BillDate { get; set; }
    public DateOnly? DueDate { get; set; }

    /// <summary>True for what a customer owes us, false for what we owe a supplier.</summary>
    public bool IsReceivable { get; set; }
    public decimal Amount { get; set; }

    /// <summary>The part of Amount already settled by allocations.</summary>
    public decimal Settled { get; set; }
}

/// <summary>The part of an open bill a voucher settles.</summary>
public class BillAllocation : Entity
{
    public Guid OpenBillId { get; set; }
    public Guid VoucherId { get; set; }
    public DateOnly Date { get; set; }
    public decimal Amount { get; set; }
}
