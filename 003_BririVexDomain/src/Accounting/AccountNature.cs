/*
 * The nature of an account group, which decides the side its balance sits on and the statement
 * (balance sheet or profit and loss) it is reported in.
 */
namespace BririVex.Domain.Accounting;

public enum AccountNature
{
    Asset,
    Liability,
    Equity,
    Income,
    Expense
}
