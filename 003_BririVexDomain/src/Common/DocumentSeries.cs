/*
 * Holds a numbering series for one document type at one till of a branch. A number is the Pattern
 * with its tokens filled in: {NODE} the till code, {FY4} the financial year as 2025-26, {FY} the
 * same as 25-26, {YYYY} the calendar year, {MM} the month and {SEQ} the running number padded to
 * Digits. Allocate hands out NextNumber and advances it; a series that resets each financial year
 * starts again at 1 when the year changes.
 */
using System.Globalization;

namespace BririVex.Domain.Common;

/// <summary>A document numbering series, e.g. pattern "{NODE}/{FY}/{SEQ}" giving "T1/25-26/00042".</summary>
public class DocumentSeries : Entity, ICompanyScoped, IBranchScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public Guid NodeId { get; set; }
    public DocumentType DocumentType { get; set; }
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "";
    public int Digits { get; set; }

    /// <summary>The number the next Allocate hands out; a new series starts at 1.</summary>
    public long NextNumber { get; set; } = 1;
    public bool ResetEachFinancialYear { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>The financial year (as <see cref="FinancialYear"/> gives it) NextNumber belongs to; null until first set.</summary>
    public string? CurrentFinancialYear { get; set; }

    /// <summary>
    /// The financial year a date falls in, named by its start and end years, e.g. "2025-26" for
    /// 10 Jan 2026 when the year starts in April (month 4).
    /// </summary>
    public static string FinancialYear(DateOnly date, int fyStartMonth)
    {
        var start = date.Month >= fyStartMonth ? date.Year : date.Year - 1;
        return $"{start}-{(start + 1) % 100:00}";
    }

    /// <summary>The number this series gives for a running number on a date; changes nothing.</summary>
    public string Format(long number, DateOnly date, string nodeCode, int fyStartMonth)
    {
        var fy = FinancialYear(date, fyStartMonth);
        return Pattern
            .Replace("{NODE}", nodeCode)
            .Replace("{FY4}", fy)
            .Replace("{FY}", fy[2..])
            .Replace("{YYYY}", date.Year.ToString("0000", CultureInfo.InvariantCulture))
            .Replace("{MM}", date.Month.ToString("00", CultureInfo.InvariantCulture))
            .Replace("{SEQ}", number.ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0'));
    }

    /// <summary>
    /// Takes the next number for a document dated <paramref name="date"/> and advances the series.
    /// When the series resets each financial year and the date is in another year than the one
    /// it was numbering, it starts again at 1. Each call gives a new number.
    /// </summary>
    public string Allocate(DateOnly date, string nodeCode, int fyStartMonth)
    {
        var fy = FinancialYear(date, fyStartMonth);
        if (ResetEachFinancialYear && CurrentFinancialYear != null && CurrentFinancialYear != fy)
            NextNumber = 1;
        CurrentFinancialYear = fy;
        var number = Math.Max(NextNumber, 1);
        NextNumber = number + 1;
        return Format(number, date, nodeCode, fyStartMonth);
    }
}
