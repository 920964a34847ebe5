/*
 * What the value digits of a weighing-scale barcode carry: the weight in grams or the price in
 * paise.
 */
namespace BririVex.Domain.Pricing;

public enum ScaleValueKind
{
    WeightGrams,
    PricePaise
}
