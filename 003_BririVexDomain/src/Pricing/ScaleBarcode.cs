/*
 * Decodes weighing-scale barcodes laid out as prefix, zero-padded PLU, zero-padded value and an
 * optional check digit, following a ScaleBarcodeFormat. TryParse checks the prefix, the total
 * length and that every character is a digit. It verifies the checksum through Ean13CheckOk only
 * for 13-character codes, then cuts out the PLU and the value.
 */
namespace BririVex.Domain.Pricing;

/// <summary>Layout of a weighing-scale barcode.</summary>
public sealed record ScaleBarcodeFormat(
    string Prefix = "21", int PluLength = 5, int ValueLength = 5,
    ScaleValueKind ValueKind = ScaleValueKind.WeightGrams, bool HasCheckDigit = true);

/// <summary>Decoded weighing-scale barcode.</summary>
public sealed record ScaleBarcodeResult(string Plu, decimal? QuantityKg, decimal? Amount);

/// <summary>
/// Parse supermarket weighing-scale barcodes (e.g. 21 PPPPP WWWWW C).
/// Prefix + PLU(zero-padded) + value(zero-padded) + optional EAN-13 check digit.
/// </summary>
public static class ScaleBarcode
{
    /// <summary>Try to decode a barcode against a scale format.</summary>
    public static bool TryParse(string code, ScaleBarcodeFormat fmt, out ScaleBarcodeResult? result)
    {
        result = null;
        if (string.IsNullOrEmpty(code) || !code.StartsWith(fmt.Prefix, StringComparison.Ordinal)) return false;
        // With the defaults this is 2 + 5 + 5 + 1 = 13, the only length at which the checksum is
        // checked.
        int expected = fmt.Prefix.Length + fmt.PluLength + fmt.ValueLength + (fmt.HasCheckDigit ? 1 : 0);
        if (code.Length != expected || !code.All(char.IsDigit)) return false;
        if (fmt.HasCheckDigit && code.Length == 13 && !Ean13CheckOk(code)) return false;

        // Leading zeros are dropped from the PLU, and an all-zero PLU becomes "0".
        var plu = code.Substring(fmt.Prefix.Length, fmt.PluLength).TrimStart('0');
        var valueStr = code.Substring(fmt.Prefix.Length + fmt.PluLength, fmt.ValueLength);
        long raw = long.Parse(valueStr);
        // A WeightGrams value is read as grams and gives kilograms (01250 → 1.250); any other kind
        // is read as paise and gives rupees (01250 → 12.50). The unused field stays null.
        result = fmt.ValueKind == ScaleValueKind.WeightGrams
            ? new ScaleBarcodeResult(plu == "" ? "0" : plu, raw / 1000m, null)
            : new ScaleBarcodeResult(plu == "" ? "0" : plu, null, raw / 100m);
        return true;
    }

    /// <summary>EAN-13 checksum: 12-digit code followed by check digit must satisfy (10 - sum%10)%10.</summary>
    public static bool Ean13CheckOk(string code)
    {
        // Expects at least 13 digit characters, which TryParse guarantees before calling.
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            // Standard EAN-13: weights 3 and 1 applied to the 12 data digits counting from
            // the right — i.e. from the left, index 0 is weight 1, index 1 is weight 3, 0-based.
            sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        }
        int check = (10 - (sum % 10)) % 10;
        return check == code[12] - '0';
    }
}
