/*
 * Checks the GST calculator by billing one tax-exclusive line and reading back the tax split and
 * the rounded net. The theories pass doubles and cast them to decimal, because attribute arguments
 * cannot be decimal.
 */
using BririVex.Domain.Pricing;

namespace BririVex.Tests.Domain;

public class GstCalculatorTests
{
    static BillResult Bill(decimal price, decimal gstPercent, bool interState,
        RoundingMode rounding = RoundingMode.None)
        => GstCalculator.Calculate(new BillInput(
            new[] { new LineInput(1, price, PriceIncludesTax: false, gstPercent) },
            interState, Rounding: rounding));

    /// <summary>
    /// At 18% on 100, the 18 of tax halves into 9 CGST and 9 SGST within the state, or goes whole
    /// to IGST across states.
    /// </summary>
    [Theory]
    [InlineData(100.0, 18.0, false, 9.0, 9.0, 0.0)]
    [InlineData(100.0, 18.0, true, 0.0, 0.0, 18.0)]
    // An odd paisa goes to SGST: 0.05 splits as 0.02 CGST + 0.03 SGST.
    [InlineData(1.0, 5.0, false, 0.02, 0.03, 0.0)]
    public void Gst_is_split_into_cgst_and_sgst_within_the_state_and_charged_as_igst_across_states(
        double price, double gst, bool interState, double cgst, double sgst, double igst)
    {
        var r = Bill((decimal)price, (decimal)gst, interState);

        Assert.Equal((decimal)cgst, r.Cgst);
        Assert.Equal((decimal)sgst, r.Sgst);
        Assert.Equal((decimal)igst, r.Igst);
    }

    [Theory]
    [InlineData(RoundingMode.None, 36.30)]
    [InlineData(RoundingMode.NearestRupee, 36.0)]
    [InlineData(RoundingMode.NearestFiftyPaise, 36.50)]
    [InlineData(RoundingMode.Up, 37.0)]
    [InlineData(RoundingMode.Down, 36.0)]
    public void The_total_is_rounded_by_the_mode_and_the_difference_is_the_round_off(RoundingMode mode, double net)
    {
        // With zero GST the net starts at 36.30, so the round-off is, for example, -0.30 for
        // NearestRupee and +0.70 for Up.
        var r = Bill(36.30m, 0, false, mode);

        Assert.Equal((decimal)net, r.Net);
        Assert.Equal((decimal)net - 36.30m, r.RoundOff);
    }
}
