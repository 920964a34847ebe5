/*
 * The price list a bill, a party or a price tier uses. Retail is the default (value 0), so a new
 * party or bill prices at retail unless set otherwise.
 */
namespace BririVex.Domain.Catalog;

public enum PricingMode
{
    Retail,
    Wholesale,

    /// <summary>A named rate level of an item (ItemPriceTier with a Level), not a quantity break.</summary>
    FixedPrice
}
