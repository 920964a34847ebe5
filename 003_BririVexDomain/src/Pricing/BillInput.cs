/*
 * Defines the bill rounding modes and the record of lines, discounts, charges, less amount and
 * rounding mode that a bill is built from.
 */
namespace BririVex.Domain.Pricing;

/// <summary>
/// How the rounding difference between the true invoice total and the nearest
/// rupee is carried.
/// </summary>
public enum RoundingMode
{
    /// <summary>
    /// Default mode for BillInput.
    /// </summary>
    NearestRupee,
    Up,
    Down,

    /// <summary>No rounding: the total is kept to the paisa.</summary>
    None,
    NearestFiftyPaise
}

/// <summary>Inputs for building a bill.</summary>
public sealed record BillInput(
    IReadOnlyList<LineInput> Lines,
    bool InterState,
    decimal BillDiscountAmount = 0,
    decimal BillDiscountPercent = 0,
    IReadOnlyList<Charge>? Charges = null,
    decimal LessAmount = 0,
    RoundingMode Rounding = RoundingMode.NearestRupee);
