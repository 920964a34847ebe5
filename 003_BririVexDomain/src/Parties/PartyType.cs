/*
 * Whether a party is a customer, a supplier or both.
 */
namespace BririVex.Domain.Parties;

public enum PartyType
{
    Customer,
    Supplier,
    Both
}
