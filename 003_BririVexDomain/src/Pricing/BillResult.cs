using System.Collections.Generic;

namespace BririVex.Domain.Pricing;

/// <summary>GST slab-wise taxable/tax aggregate.</summary>
public sealed record GstSlab(decimal GstPercent, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess);

/// <summary>The computed bill amounts.</summary>
public sealed record BillResult(
    IReadOnlyList<LineResult> Lines,
    decimal Gross, decimal ItemDiscount, decimal BillDiscount, decimal Taxable,
    decimal Cgst, decimal Sgst, decimal Igst, decimal Cess,
    decimal ChargesAmount, decimal ChargesTax,
    decimal LessAmount, decimal BeforeRounding, decimal RoundOff, decimal Net,
    decimal MrpTotal, decimal Savings, decimal Profit,
    IReadOnlyList<GstSlab> Slabs);
