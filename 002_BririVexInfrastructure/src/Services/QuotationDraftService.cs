/*
 * Holds the quotation screen's helper that needs no data: the keys its item picker matches item
 * codes and barcodes against.
 */
namespace BririVex.Infrastructure.Services;

/// <summary>Quotation drafting helpers; made with new, it holds no state.</summary>
public sealed class QuotationDraftService
{
    /// <summary>The shortest term the item picker searches for.</summary>
    public const int MinSearchLength = 2;

    /// <summary>
    /// The keys an item code or barcode is matched against: the trimmed term as typed and in upper
    /// case (codes are usually kept in capitals). Null when the term is too short to search.
    /// </summary>
    public IReadOnlyCollection<string>? QuotationItemSearchKeys(string term)
    {
        term = (term ?? "").Trim();
        return term.Length < MinSearchLength ? null : new[] { term, term.ToUpperInvariant() }.Distinct().ToList();
    }
}
