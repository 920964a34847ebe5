/*
 * Named payment methods, whose implicit values count up from zero in listed order.
 */
namespace BririVex.Domain.Sales;

public enum TenderType
{
    Cash,
    Card,
    Upi,
    Wallet,
    Cheque,
    BankTransfer,
    CreditAgainstInvoice,
    LoyaltyPoints,
    CreditNote,
    GiftVoucher
}
