/*
 * Models a sales bill with its item lines, payment tenders and freight and loading charges, plus
 * the cashier shift and quotation terms that attach to bills. SalesDocument is the header and owns
 * SalesLine and Tender lists, whose rows link back by DocumentId. It stores both per-line and
 * header totals. Customer, item and tax details are copied onto the rows as snapshots rather than
 * read through keys. A bill may point at a CashSession through CashSessionId, and a quotation is a
 * SalesDocument whose QuotationTerms row records validity and conversion to an invoice.
 */
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;

namespace BririVex.Domain.Sales;

/// <summary>
/// A sales bill / invoice / order. One entity covers the five
/// bill shapes the legacy kept in separate tables — GST invoice, trading invoice, order bill,
/// return bill, point-sale bill (card/bank/RD invoices are point bills routed through
/// <see cref="Tender"/>s, not tables any more). <see cref="TaxType"/> selects composition vs
/// exempt.
/// </summary>
public class SalesDocument : Entity, IBranchScoped, IPostedDocument
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }

    /// <summary>
    /// Number is the printed document number and DaySerial a separate int counter. Kind and Status
    /// vary independently: a quotation is a Kind, not a Status.
    /// </summary>
    public string Number { get; set; } = "";
    public SalesKind Kind { get; set; }
    public InvoiceTaxType TaxType { get; set; }
    public DocumentStatus Status { get; set; }
    public DateOnly Date { get; set; }
    public DateTime BilledAtUtc { get; set; }
    public int DaySerial { get; set; }
    public PricingMode PricingMode { get; set; }

    // --- customer snapshot -------------------------------------------------------------------
    public Guid? CustomerId { get; set; }
    /// <summary>
    /// CustomerId is optional, so a bill can carry a typed name and mobile with no linked customer
    /// row.
    /// </summary>
    public string? CustomerName { get; set; }
    public string? CustomerMobile { get; set; }
    public string? CustomerAddress { get; set; }
    public string? CustomerGstin { get; set; }
    /// <summary>
    /// Under GST, an inter-state supply is taxed as IGST and an intra-state one as equal CGST and
    /// SGST halves; this flag and PlaceOfSupply record which case applies.
    /// </summary>
    public bool IsInterState { get; set; }
    public string PlaceOfSupply { get; set; } = "";
    public decimal PreviousBalance { get; set; }

    // --- staff & session ---------------------------------------------------------------------
    public Guid? SalesmanId { get; set; }
    /// <summary>
    /// CashierId is required but CashSessionId is optional, so a bill can exist outside any shift.
    /// </summary>
    public Guid CashierId { get; set; }
    public Guid? CashSessionId { get; set; }
    public Guid NodeId { get; set; }

    // --- references (settlement chains) -------------------------------------------------------
    public Guid? ReferenceDocumentId { get; set; }

    /// <summary>Free-text reference from an imported OLEDB bill (which had no invoice links); not resolvable to <see cref="ReferenceDocumentId"/>.</summary>
    public string? ReferenceNumber { get; set; }

    // --- transport / delivery ----------------------------------------------------------------
    public bool DoorDelivery { get; set; }
    public string? TransportName { get; set; }
    public string? VehicleNo { get; set; }
    public string? LrNo { get; set; }
    public DateOnly? LrDate { get; set; }
    public bool ReverseCharge { get; set; }
    public string? EwayBillNo { get; set; }

    // --- amounts (header totals; supports both direct and component-driven entry) -------------
    public decimal GrossAmount { get; set; }
    /// <summary>
    /// The header amounts are plain stored values, and nothing in this class derives one from
    /// another. Whatever saves the bill must keep TaxableAmount, the GST and cess columns, charges,
    /// RoundOff and NetAmount consistent with the lines.
    /// </summary>
    public decimal ItemDiscount { get; set; }
    public decimal BillDiscount { get; set; }
    public decimal TaxableAmount { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal CessAmount { get; set; }
    public decimal ChargesAmount { get; set; }
    public decimal LessAmount { get; set; }
    public decimal RoundOff { get; set; }
    public decimal NetAmount { get; set; }
    public decimal MrpTotal { get; set; }

    /// <summary>Printed as "YOU SAVED". Supplied by the POS layer (MRP − selling price at billing time).</summary>
    public decimal Savings { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal ChangeReturned { get; set; }
    public decimal BalanceDue { get; set; }
    public decimal TotalQty { get; set; }
    public int TotalItems { get; set; }

    /// <summary>Freight and loading carry their own rate so a 5/12/18% invoice line stays exact.</summary>
    public ChargeLine Freight { get; set; } = new();

    /// <summary>
    /// Both charge lines start as new objects, so Freight and Loading are never null on a freshly
    /// built document.
    /// </summary>
    public ChargeLine Loading { get; set; } = new();
    public decimal Profit { get; set; }
    public decimal PointsEarned { get; set; }
    public decimal PointsRedeemed { get; set; }

    public string? Remarks { get; set; }
    public string? CancelReason { get; set; }

    /// <summary>NIC IRN / ack number (recorded, not certified).</summary>
    public string? EInvoiceIrn { get; set; }

    public string? EInvoiceAckNo { get; set; }

    /// <summary>
    /// Both collections start empty; each child row's DocumentId should equal this document's id.
    /// </summary>
    public List<SalesLine> Lines { get; set; } = new();
    public List<Tender> Tenders { get; set; } = new();
}

/// <summary>A charge (freight and loading) with its own GST percentage, as on the legacy bill.</summary>
public class ChargeLine
{
    /// <summary>
    /// Amount, GstPercent and GstAmount are all stored and none is computed here; freight of 200 at
    /// 12% should carry a GstAmount of 24.
    /// </summary>
    public decimal Amount { get; set; }
    public decimal GstPercent { get; set; }
    public decimal GstAmount { get; set; }
}

/// <summary>
/// One billed item line. Stock is identified by
/// <see cref="ItemId"/> (+ optional <see cref="BatchId"/>) — the legacy product-name
/// carried everywhere is gone; <see cref="ItemName"/> is a display snapshot only.
/// </summary>
public class SalesLine : Entity
{
    /// <summary>
    /// DocumentId links the line back to its SalesDocument, and LineNo gives its order within the
    /// bill.
    /// </summary>
    public Guid DocumentId { get; set; }
    public int LineNo { get; set; }
    public Guid ItemId { get; set; }
    public Guid? BatchId { get; set; }

    // --- display / print snapshots (not keys) ------------------------------------------------
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";

    /// <summary>Regional language name for a bilingual bill; optional.</summary>
    public string? LocalName { get; set; }

    public string? ScannedBarcode { get; set; }
    public string? HsnCode { get; set; }
    public string UnitCode { get; set; } = "";
    /// <summary>
    /// Defaults to true, so Price is read as tax-inclusive and the tax is extracted from it. At
    /// 18%, a price of 118 gives TaxableAmount 100 and 18 of tax: 9 + 9 as CGST and SGST on an
    /// intra-state bill, or 18 as IGST inter-state.
    /// </summary>
    public bool PriceIncludesTax { get; set; } = true;

    // --- quantities & rates ------------------------------------------------------------------
    public decimal Qty { get; set; }

    /// <summary>Free issue (a promotion line, billed stock that attracts no tax).</summary>
    public decimal FreeQty { get; set; }

    public decimal Mrp { get; set; }
    public decimal Price { get; set; }
    /// <summary>
    /// The line's own discount is kept both as a percent and as an amount, apart from its share of
    /// the bill discount in BillDiscountShare.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public decimal DiscountAmount { get; set; }

    /// <summary>This line's pro-rata slice of the bill discount (populated on save so reports need no re-derivation).</summary>
    public decimal BillDiscountShare { get; set; }

    // --- money (extract tax when price is tax-inclusive) -------------------------------------
    public decimal TaxableAmount { get; set; }
    public decimal GstPercent { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    /// <summary>
    /// Cess has its own rate and amount, separate from GstPercent and outside the CGST/SGST/IGST
    /// split.
    /// </summary>
    public decimal CessPercent { get; set; }
    public decimal CessAmount { get; set; }
    public decimal NetAmount { get; set; }

    /// <summary>Cost = purchase bill + direct expenses + whole-bill indirect expenses × weight (BOM cost for materials).</summary>
    public decimal LandingCost { get; set; }

    /// <summary>
    /// Profit sits beside LandingCost; both are stored, so reports read them without recomputing.
    /// </summary>
    public decimal Profit { get; set; }

    // --- optional line references -------------------------------------------------------------
    public Guid? SalesmanId { get; set; }

    /// <summary>Serial-number ↔ batch link.</summary>
    public string? SerialNumbers { get; set; }

    /// <summary>
    /// PriceOverridden and SchemeId are independent, so a line can carry an overridden price, a
    /// scheme, both or neither.
    /// </summary>
    public bool PriceOverridden { get; set; }
    public Guid? SchemeId { get; set; }
}

/// <summary>
/// One payment tender: cash, card, bank, cheque, credit (a customer-credit note),
/// room charge (a customer charged with a surcharge), or an other/point mode whose surcharge settles
/// with the bank — the legacy PointSale destination, which was a mode with a surcharge,
/// never an entity. Only the cash/credit portion moves the cash drawer.
/// </summary>
public class Tender : Entity
{
    /// <summary>
    /// DocumentId links the tender to its SalesDocument; a bill split across cash and card has one
    /// Tender row per mode.
    /// </summary>
    public Guid DocumentId { get; set; }
    public TenderType Type { get; set; }

    /// <summary>Bank / register account crediting for card, cheque, bank and other tenders.</summary>
    public Guid? AccountId { get; set; }

    public decimal Amount { get; set; }
    /// <summary>
    /// The surcharge is stored apart from Amount; for example, 1,000 paid by a mode with a 2%
    /// charge carries a ChargeAmount of 20.
    /// </summary>
    public decimal ChargePercent { get; set; }
    public decimal ChargeAmount { get; set; }

    /// <summary>Card last-4 / batch; cheque number, date and bank name — the four columns of a cheque entry.</summary>
    public string? Reference { get; set; }
    public DateOnly? ChequeDate { get; set; }

    /// <summary>For <see cref="TenderType.CreditNote"/>: the issued customer-credit note consumed.</summary>
    public Guid? CreditNoteId { get; set; }
}

/// <summary>
/// cash session / counter shift — the legacy Daybook_Collection. A cashier opens
/// a session with a float, bills under it, and closes it with a denomination count; honest
/// variance reporting.
/// </summary>
public class CashSession : Entity, IBranchScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    public Guid NodeId { get; set; }
    public Guid CashierId { get; set; }

    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// ClosedAtUtc stays null while the session is open.
    /// </summary>
    public DateTime? ClosedAtUtc { get; set; }
    public decimal OpeningFloat { get; set; }

    /// <summary>Expected drawer = float + cash sales − cash refunds − cash expenses (recomputed on close).</summary>
    public decimal ExpectedCash { get; set; }

    /// <summary>
    /// The closing count's breakdown is kept in DenominationsJson. For example, a float of 500,
    /// cash sales of 3,000, cash refunds of 200 and cash expenses of 100 give ExpectedCash of
    /// 3,200, and a count of 3,150 leaves a gap of 50 to record as Difference.
    /// </summary>
    public decimal CountedCash { get; set; }
    public decimal Difference { get; set; }
    public string? DenominationsJson { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Carried on a <see cref="SalesKind.Quotation"/> row. The bill itself is the document — its
/// trail is the quotation register.
/// </summary>
public class QuotationTerms : Entity, IBranchScoped
{
    public Guid CompanyId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>
    /// DocumentId points at the quotation bill itself, while ConvertedInvoiceId and
    /// ConvertedInvoiceNo name the invoice it became.
    /// </summary>
    public Guid DocumentId { get; set; }
    public DateOnly? ValidUntil { get; set; }
    public string? Terms { get; set; }
    public Guid? ConvertedInvoiceId { get; set; }
    public string? ConvertedInvoiceNo { get; set; }

    /// <summary>Set when the quote is taken to billing; null while it is still open.</summary>
    public DateTime? ConvertedAtUtc { get; set; }
}
