/*
 * The print-layout types of a bill: which bill is printed, whether a header line shows, and the
 * layout a company's bills print with, as SalesPostingService.BillLayoutAsync reads it.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>The bill a print layout is asked for.</summary>
public enum BillKind
{
    InvoiceBill,
    ReturnBill,
    Quotation
}

/// <summary>Whether a header line is printed.</summary>
public enum BillDisplay
{
    Hide,
    Show
}

/// <summary>
/// How a company's bills print: the title line, the letterhead (line one the sub-heading, line two
/// the company name), the customer block, and the paper (AppType: the receipt width setting, "58"
/// or "80" for a receipt roll, anything else for sheet paper).
/// </summary>
public sealed record BillLayout(bool ShowTitle, BillDisplay PrintHeader, string? HeaderOneText, string? HeaderTwoText,
    bool CustomerHeader, string AppType);
