/*
 * Sales enums: the kind of a sales document (kept apart from its status: a held bill is a Sales
 * document in Draft status, a quotation is a Quotation document), the GST treatment of a bill and
 * how a sales return is paid back.
 */
namespace BririVex.Domain.Sales;

/// <summary>The kind of a sales document.</summary>
public enum SalesKind
{
    /// <summary>A sale (POS bill or invoice).</summary>
    Sales,
    SalesReturn,
    CreditNote,
    PurchaseReturn,
    Quotation,
    SalesOrder
}

/// <summary>Which GST treatment a bill gets.</summary>
public enum InvoiceTaxType
{
    IntraState,
    IGST,
    B2C,

    /// <summary>Bill of supply: no GST is charged on the lines.</summary>
    Bill
}

/// <summary>How a sales return is paid back.</summary>
public enum RefundMode
{
    Cash,

    /// <summary>Set off against the customer's open bills.</summary>
    Adjust,
    CreditNote
}
