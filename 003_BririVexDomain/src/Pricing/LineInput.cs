namespace BririVex.Domain.Pricing;

/// <summary>
/// Inputs for one bill line. Keep it 1:1 with what the entry grid has typed.
/// </summary>
public sealed record LineInput(
    decimal Qty,
    decimal Price,
    bool PriceIncludesTax,
    decimal GstPercent,
    decimal CessPercent = 0,
    decimal DiscountPercent = 0,
    decimal DiscountAmount = 0,
    decimal Mrp = 0,
    decimal LandingCost = 0);

/// <summary>Result of a pipeline run.</summary>
public sealed record LineResult(
    decimal Gross,
    decimal Discount,
    decimal BillDiscountShare,
    decimal Taxable,
    decimal Cgst,
    decimal Sgst,
    decimal Igst,
    decimal Cess,
    decimal Net,
    decimal MrpValue,
    decimal Profit)
{
    /// <summary>Total GST (+cess).</summary>
    public decimal Tax => Cgst + Sgst + Igst + Cess;
}

/// <summary>A freight / service charge.</summary>
public sealed record Charge(decimal Amount, decimal GstPercent);
