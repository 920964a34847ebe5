/*
 * Checks that a scale label splits into a PLU and a value that the format reads as a weight or a
 * price, and that a label not fitting the format gives false and a null result.
 */
using BririVex.Domain.Pricing;

namespace BririVex.Tests.Domain;

public class ScaleBarcodeTests
{
    // 21 | PLU 00123 | value 01250 | EAN-13 check digit 3
    const string Label = "2100123012503";

    [Fact]
    public void A_weight_label_gives_the_plu_and_the_weight_in_kilograms()
    {
        // The default format reads the value 01250 as 1.250 kg, and the PLU loses its leading
        // zeros.
        Assert.True(ScaleBarcode.TryParse(Label, new ScaleBarcodeFormat(), out var r));

        Assert.Equal("123", r!.Plu);
        Assert.Equal(1.250m, r.QuantityKg);
        Assert.Null(r.Amount);
    }

    [Fact]
    public void A_price_label_gives_the_amount_in_rupees()
    {
        // PricePaise reads the same 01250 as 1250 paise, which is 12.50 rupees.
        Assert.True(ScaleBarcode.TryParse(Label, new ScaleBarcodeFormat(ValueKind: ScaleValueKind.PricePaise), out var r));

        Assert.Equal(12.50m, r!.Amount);
        Assert.Null(r.QuantityKg);
    }

    [Theory]
    [InlineData("2500123012503")]   // other prefix
    [InlineData("210012301250")]    // too short
    [InlineData("2100123012504")]   // wrong check digit
    [InlineData("21001230125A3")]   // not all digits
    [InlineData("")]
    public void A_code_that_does_not_fit_the_format_is_refused(string code)
    {
        Assert.False(ScaleBarcode.TryParse(code, new ScaleBarcodeFormat(), out var r));
        Assert.Null(r);
    }
}
