namespace BririVex.Infrastructure.Services.Reports;

/// <summary>
/// Sales & Purchase Reports scope. Like <see cref="ReportScope"/> it is applied to the
/// server-side query, so the filtering stays inside the EF translation.
/// <para>
/// <see cref="Item"/> matches the SKU; <see cref="PayMode"/> matches a payment-mode name
/// in the view's <c>PaymentMode</c> column. The line-level filters
/// qualify a bill if one of its lines holds the SKU / is in the category / is of the
/// brand. A blank <see cref="Item"/> is no filter at all.
/// </para>
/// </summary>
public sealed record TradeFilter(
    System.Guid? CategoryId = null,
    System.Guid? BrandId = null,
    string? Item = null,
    string? PayMode = null,
    /// <summary>Bill-level status: Active / Refunded. Null = both.</summary>
    string? Status = null)
{
    /// <summary>Whether any line-level dimension (SKU name / category / brand)
    /// applies.</summary>
    public bool HasLineFilter => CategoryId is not null || BrandId is not null
        || !string.IsNullOrWhiteSpace(Item);
}
