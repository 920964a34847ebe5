/*
 * The kinds of purchase document.
 */
namespace BririVex.Domain.Purchasing;

public enum PurchaseKind
{
    /// <summary>A purchase bill (goods receipt).</summary>
    Bill,
    Return,
    Order
}
