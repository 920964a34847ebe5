/*
 * Checks a document numbering series and returns the first problem as a message, or null when the
 * series is usable. Validate runs the pattern checks first: required, a single {SEQ}, known tokens
 * and allowed literal characters. It then checks numeric ranges, renders the next number with the
 * series' own Format to enforce a length cap that is tighter for GST document types, and finally
 * refuses yearly restarts whose pattern carries no year.
 */
using BririVex.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Numbering-series rules: a document number holds only letters, digits, '/' and '-',
/// and GST documents allow at most 16 characters.
/// </summary>
public static class SeriesRules
{
    public const int GstMaxLength = 16;
    public const int OtherMaxLength = 30;

    /// <summary>
    /// Tokens are matched exactly and case-sensitively, so "{fy}" or "{SEQ:4}" is reported as
    /// unknown.
    /// </summary>
    private static readonly string[] Tokens = { "{NODE}", "{FY4}", "{FY}", "{YYYY}", "{MM}", "{SEQ}" };

    /// <summary>GST documents (Sale, Estimate, CN, DN, SalesOrder and draft/challan numbers).</summary>
    public static bool IsGstDocument(DocumentType t)
        => t is DocumentType.TaxInvoice or DocumentType.SalesQuote or DocumentType.CreditNote
            or DocumentType.DebitNote or DocumentType.SalesOrder
            or DocumentType.DraftSale or DocumentType.ReplacementChallan;

    /// <summary>Validates a series. Null when valid.</summary>
    public static string? Validate(DocumentSeries s, string nodeCode, DateOnly today, int fyStartMonth = 4)
    {
        if (string.IsNullOrWhiteSpace(s.Pattern)) return "Pattern is required.";
        if (!s.Pattern.Contains("{SEQ}")) return "Pattern must contain {SEQ} (the running number).";
        // "INV{SEQ}/{SEQ}" passes the Contains check above but is refused here.
        if (System.Text.RegularExpressions.Regex.Matches(s.Pattern, @"\{SEQ\}").Count > 1)
            return "{SEQ} may appear only once.";
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(s.Pattern, @"\{[^}]*\}"))
            if (!Tokens.Contains(m.Value)) return $"Unknown token {m.Value}. Use {string.Join(" ", Tokens)}.";
        // Tokens are stripped before the character check, e.g. "INV/{FY}/{SEQ}" leaves "INV//" and
        // passes. "INV#{SEQ}" leaves "INV#" and fails, and an unclosed "{" also remains and fails.
        var literal = System.Text.RegularExpressions.Regex.Replace(s.Pattern, @"\{[^}]*\}", "");
        if (!System.Text.RegularExpressions.Regex.IsMatch(literal, @"^[A-Za-z0-9/-]*$"))
            return "Only letters, digits, '/' and '-' are allowed in a document number (GST rule).";
        if (s.Digits is < 1 or > 10) return "Digits must be between 1 and 10.";
        if (s.NextNumber < 1) return "Next number must be 1 or more.";
        if (string.IsNullOrWhiteSpace(s.Name)) return "Name is required.";

        // GST documents must fit in 16 characters — all of them, not only Sales:
        // {SEQ} always renders at `digits` width, so check the number this series produces next.
        bool gst = IsGstDocument(s.DocumentType);
        // GST types are capped at 16 characters and all others at 30; the cap applies to the
        // rendered number, not to the pattern text.
        int maxLen = gst ? GstMaxLength : OtherMaxLength;
        var preview = s.Format(Math.Max(s.NextNumber, 1), today, nodeCode, fyStartMonth);
        if (preview.Length > maxLen)
            return gst
                ? $"'{preview}' is {preview.Length} characters; GST allows at most {GstMaxLength}. Shorten the prefix or reduce the digits."
                : $"'{preview}' is {preview.Length} characters; keep document numbers within {OtherMaxLength}.";

        // the running count must actually fit the configured width
        if (s.NextNumber > (long)Math.Pow(10, s.Digits) - 1)
            return $"Next number {s.NextNumber} has more than {s.Digits} digits. Increase the digits.";

        // A series that restarts every year but has no year in its pattern would
        // keep handing out numbers that already exist — refuse it.
        bool variesByYear = s.Pattern.Contains("{FY}") || s.Pattern.Contains("{FY4}") || s.Pattern.Contains("{YYYY}");
        // Every type is held to this, and {MM} alone does not count as a year, e.g. a yearly
        // reset with "INV/{MM}/{SEQ}" is refused.
        if (s.ResetEachFinancialYear && !variesByYear)
            return "This series restarts every financial year, so the pattern needs {FY} (or {FY4}/{YYYY}) to keep numbers unique.";

        return null;
    }
}
