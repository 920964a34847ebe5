using Microsoft.AspNetCore.Mvc;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    // ---------------- contracts ----------------

    /// <summary>One bill row, with its tax, payment, balance and profit columns.</summary>
    public sealed record RegisterRow(
        Guid Id, string Number, DateOnly Date, DateTime BilledAtUtc, string Status,
        string TaxType, string PricingMode,
        Guid? CustomerId, string? CustomerName, string? CustomerMobile,
        string Cashier, string? Counter,
        decimal TaxableAmount, decimal CgstAmount, decimal SgstAmount, decimal IgstAmount, decimal CessAmount, decimal Tax,
        decimal NetAmount, decimal Paid, decimal BalanceDue, decimal Outstanding,
        string PayModes, string PayStatus,
        int TotalItems, decimal TotalQty, decimal Profit,
        string? CancelReason, string? ReferenceNumber, string? Remarks,
        decimal Returned,
        DateOnly? ValidUntil, string? ConvertedInvoiceNo, Guid? ConvertedInvoiceId);

    /// <summary>Cancel body carrying the reason.</summary>
    public sealed record CancelRequest(string Reason);
}
