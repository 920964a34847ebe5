/*
 * Checks DocumentSeries from the domain. It covers which financial year a date falls in for a
 * start month, how pattern tokens are filled and the number zero-padded, how Allocate hands out
 * and advances the running number and restarts it in a new year, and SeriesRules.Validate's rule
 * that a series restarting each year must show a year in its pattern.
 */
using BririVex.Domain.Common;

namespace BririVex.Tests.Domain;

public class DocumentSeriesTests
{
    /// <summary>
    /// With start month 4 this January day falls in the year begun the previous April, labelled
    /// 2025-26.
    /// </summary>
    static readonly DateOnly Jan2026 = new(2026, 1, 10);

    /// <summary>
    /// With start month 4, the first of April opens a new year while the last day of March stays in
    /// the old one; with start month 1, a December day in 2025 is still labelled 2025-26.
    /// </summary>
    [Theory]
    [InlineData("2026-01-10", 4, "2025-26")]
    [InlineData("2025-04-01", 4, "2025-26")]
    [InlineData("2025-03-31", 4, "2024-25")]
    [InlineData("2025-12-31", 1, "2025-26")]
    public void The_financial_year_starts_in_the_start_month(string date, int startMonth, string fy)
        => Assert.Equal(fy, DocumentSeries.FinancialYear(DateOnly.Parse(date), startMonth));

    [Theory]
    [InlineData("{NODE}/{FY}/{SEQ}", "T1/25-26/00042")]
    [InlineData("INV/{FY4}/{SEQ}", "INV/2025-26/00042")]
    [InlineData("S{YYYY}{MM}-{SEQ}", "S202601-00042")]
    public void Format_fills_the_tokens_and_pads_the_number_to_the_digits(string pattern, string expected)
    {
        var s = new DocumentSeries { Pattern = pattern, Digits = 5 };

        // 42 is padded to 5 digits as 00042; {FY} gives 25-26, {FY4} gives 2025-26, and {YYYY}{MM}
        // gives 202601.
        Assert.Equal(expected, s.Format(42, Jan2026, "T1", 4));
    }

    [Fact]
    public void Allocate_hands_out_consecutive_numbers_from_one()
    {
        // Allocate returns the current number and then advances it, so after "001" and "002"
        // NextNumber is 3 and the year is recorded.
        var s = new DocumentSeries { Pattern = "{SEQ}", Digits = 3 };

        Assert.Equal("001", s.Allocate(Jan2026, "T1", 4));
        Assert.Equal("002", s.Allocate(Jan2026, "T1", 4));
        Assert.Equal(3, s.NextNumber);
        Assert.Equal("2025-26", s.CurrentFinancialYear);
    }

    [Theory]
    [InlineData(true, "001", 2)]
    [InlineData(false, "057", 58)]
    public void A_new_financial_year_restarts_the_number_only_when_the_series_resets(
        bool reset, string expected, long next)
    {
        // Moving from 2024-25 into 2025-26 restarts at 001 with NextNumber 2 when reset is on;
        // with reset off, the stored 57 is used and becomes 58.
        var s = new DocumentSeries
        {
            Pattern = "{SEQ}", Digits = 3, NextNumber = 57,
            ResetEachFinancialYear = reset, CurrentFinancialYear = "2024-25",
        };

        Assert.Equal(expected, s.Allocate(new DateOnly(2025, 4, 1), "T1", 4));
        Assert.Equal(next, s.NextNumber);
        Assert.Equal("2025-26", s.CurrentFinancialYear);
    }

    [Theory]
    [InlineData(DocumentType.TaxInvoice, "INV/{SEQ}", false)]
    [InlineData(DocumentType.StockTransfer, "ST/{SEQ}", false)]
    [InlineData(DocumentType.Receipt, "RC/{SEQ}", false)]
    [InlineData(DocumentType.StockTransfer, "ST/{FY}/{SEQ}", true)]
    public void A_series_restarting_each_year_needs_a_year_in_its_pattern(DocumentType type, string pattern, bool valid)
    {
        // Validate returns null for an acceptable series; with ResetEachFinancialYear set, only
        // the pattern carrying {FY} passes.
        var s = new DocumentSeries { DocumentType = type, Name = "S", Pattern = pattern, Digits = 4, ResetEachFinancialYear = true };

        Assert.Equal(valid, BririVex.Infrastructure.Services.SeriesRules.Validate(s, "T1", Jan2026) is null);
    }
}
