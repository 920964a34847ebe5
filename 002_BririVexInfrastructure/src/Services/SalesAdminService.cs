/*
 * Cancels posted sales documents by writing reversing rows instead of deleting, records customer
 * returns, and converts quotations into invoices, all through one EF Core context. Cancelling runs
 * its checks first: status, the books lock, conversion, later returns, used credit notes and
 * settled receipts. Only then does it open a transaction that adds inverse stock movements,
 * side-swapped vouchers and negative loyalty rows, and marks the document Cancelled. A return
 * either copies a bill's lines scaled to the returned quantity or prices items afresh through
 * GstCalculator. It then adds a cash or credit-note tender, takes a number and is posted through
 * SalesPostingService, optionally set off oldest-first against open receivables. Conversion
 * rebuilds a sale request from the quotation, posts it through the same service and stamps
 * QuotationTerms so it cannot be converted again.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Organization;
using BririVex.Domain.Parties;
using BririVex.Domain.Pricing;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Back-office document work on posted invoices: cancel posted bills along with their stock and books
/// (the cashier flow won't do this), and record a sales return — the sale in reverse.
///
/// Cancelling is done *in reverse* rather than by deleting anything: inverse stock movements are
/// written and the voucher is posted again with Dr/Cr swapped, so quantities can be checked and the
/// trail audited. The document is flipped to Cancelled; everything stays on record.
/// </summary>
public sealed class SalesAdminService
{
    private readonly BririVexDbContext _db;
    private readonly DocumentNumberService _numbers;
    private readonly SettingsService _settings;
    private readonly SalesPostingService _posting;
    /// <summary>
    /// Supplies the NodeId stamped on audit rows and on new return documents, so each row records
    /// the node that wrote it.
    /// </summary>
    private readonly NodeIdentity _node;

    public SalesAdminService(BririVexDbContext db, DocumentNumberService numbers, SettingsService settings,
        SalesPostingService posting, NodeIdentity node)
    {
        _db = db;
        _numbers = numbers;
        _settings = settings;
        _posting = posting;
        _node = node;
    }

    public async Task<SalesDocument> CancelAsync(Guid companyId, Guid branchId, Guid userId, Guid docId,
        string reason, CancellationToken ct = default)
    {
        // Trimming first means a reason of only spaces, or null, fails the check below rather than
        // being stored as blank.
        reason = reason?.Trim();
        if (string.IsNullOrWhiteSpace(reason)) throw new PostingException("Enter the reason for cancelling.");

        // The branch filter means a document from another branch reads as "not found" rather than
        // being cancelled from here.
        var doc = await _db.SalesDocuments.Include(d => d.Lines).Include(d => d.Tenders)
                      .FirstOrDefaultAsync(d => d.Id == docId && d.BranchId == branchId, ct)
                  ?? throw new PostingException("Document not found.");
        // Cancelled is tested before the Posted check so a second cancel gets its own message
        // instead of the generic one.
        if (doc.Status == DocumentStatus.Cancelled) throw new PostingException($"{doc.Number} is already cancelled.");
        if (doc.Status != DocumentStatus.Posted) throw new PostingException("Only posted documents can be cancelled.");

        // FirstAsync throws if the company row is missing, so the lock check never runs against a
        // null company.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // The lock is compared with today, not the document date, because every reversal below is
        // dated today. For example, with books locked up to 31-03 a March bill can still be
        // cancelled on 01-04.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (company.BooksLockedUpTo is { } lk && today <= lk)
            throw new PostingException($"Books are locked up to {lk:dd-MM-yyyy}.");

        // An estimate/order produced a voucher only once it had been converted to an invoice. While it's
        // just an estimate there's nothing in the books — just cancel the document.
        if (doc.Kind is SalesKind.Quotation or SalesKind.SalesOrder)
        {
            // A quotation counts as converted if either its terms carry an invoice id or a posted
            // sale references it, so either record alone blocks the plain cancel.
            var terms = await _db.QuotationTerms.FirstOrDefaultAsync(t => t.DocumentId == doc.Id, ct);
            var converted = terms?.ConvertedInvoiceId is not null
                            || await _db.SalesDocuments.AnyAsync(d => d.ReferenceDocumentId == doc.Id && d.Kind == SalesKind.Sales
                                                                      && d.Status == DocumentStatus.Posted, ct);
            if (converted)
                throw new PostingException(
                    $"{doc.Number} has been converted to an invoice; cancel the invoice instead.");
            // No stock or voucher rows are touched on this path, so no transaction is opened; the
            // status, reason and audit row go in one save.
            doc.Status = DocumentStatus.Cancelled;
            doc.CancelReason = reason;
            Audit(companyId, branchId, userId, doc, reason);
            await _db.SaveChangesAsync(ct);
            return doc;
        }

        // Only sales are checked for posted returns; the numbers of every blocking return are
        // listed so the user knows which to cancel first.
        if (doc.Kind == SalesKind.Sales
            && await _db.SalesDocuments.Where(d => d.ReferenceDocumentId == doc.Id && d.Kind == SalesKind.SalesReturn
                                                                                   && d.Status == DocumentStatus.Posted)
                   .Select(d => d.Number).ToListAsync(ct) is { Count: > 0 } returns)
            throw new PostingException($"{doc.Number} has sales returns ({string.Join(", ", returns)}). Cancel the returns first.");

        // A credit note that has already been used on a bill cannot simply disappear — it would
        // reduce what that bill reconciles against.
        if (doc.Kind == SalesKind.SalesReturn && await CreditNoteUsedAsync(doc.Id, ct) > 0)
            throw new PostingException($"Credit note {doc.Number} has already been used on a bill.");

        // Receipts and bill-wise adjustments against this invoice must be reversed in Accounts first —
        // unwinding them silently would leave the ledger disagreeing with it.
        var allocated = await _db.OpenBills.Where(b => b.DocumentId == doc.Id).ToListAsync(ct);
        // Any open-bill row with a non-zero Settled amount blocks the cancel. Untouched rows are
        // removed instead, so the cancelled bill no longer shows as outstanding; the removal is
        // saved only with the rest at the final SaveChangesAsync.
        if (allocated.Any(b => b.Settled != 0))
            throw new PostingException(
                $"Receipts or adjustments are allocated to {doc.Number}. Reverse them in Accounts first.");
        foreach (var b in allocated) _db.OpenBills.Remove(b);

        // The transaction spans number-free writes only; everything added after this is persisted
        // by the single save near the end and committed together.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        // ---- Stock: write the inverse of every movement the document made. Qty/batch are read back
        // from the ledger so partial sales and returns reverse exactly. ----
        foreach (var m in await _db.StockMovements.AsNoTracking().Where(m => m.DocumentId == doc.Id).ToListAsync(ct))
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = m.CompanyId, BranchId = m.BranchId, ItemId = m.ItemId, BatchId = m.BatchId,
                Type = m.Type, Date = today, DocumentId = doc.Id, DocumentLineId = m.DocumentLineId,
                DocumentNumber = doc.Number, InQty = m.OutQty, OutQty = m.InQty,
                UnitCost = m.UnitCost, Value = -m.Value
            });

        // ---- Books: the same voucher with every entry's sides flipped, dated today. ----
        foreach (var v in await _db.Vouchers.AsNoTracking().Include(v => v.Entries)
                              .Where(v => v.SourceDocumentId == doc.Id && v.Status == DocumentStatus.Posted).ToListAsync(ct))
        {
            // The reversal keeps the original voucher's type and number but is dated today and
            // narrated with the cancel reason, so both vouchers share a number and differ in date
            // and sides.
            var rev = new Voucher
            {
                CompanyId = v.CompanyId, BranchId = v.BranchId, Type = v.Type, Status = DocumentStatus.Posted,
                Number = v.Number, Date = today, SourceDocumentId = doc.Id,
                Narration = $"Cancelled {doc.Number}: {reason}"
            };
            // Swapping Debit and Credit on every entry keeps each side's total equal to the other
            // side of the original. An original with Dr 118 and Cr 100 + 18 reverses to Cr 118 and
            // Dr 100 + 18.
            foreach (var e in v.Entries)
                rev.Entries.Add(new VoucherEntry
                {
                    VoucherId = rev.Id, AccountId = e.AccountId, Debit = e.Credit, Credit = e.Debit,
                    Narration = $"Reversal {e.Narration}", PaymentMode = e.PaymentMode, InstrumentNo = e.InstrumentNo
                });
            // The check fails only if the source voucher itself was out of balance. The throw
            // comes before SaveChangesAsync, so the transaction is disposed without commit and
            // nothing from this call is written.
            if (rev.Entries.Sum(e => e.Debit) != rev.Entries.Sum(e => e.Credit))
                throw new PostingException("Internal error: reversal not balanced.");
            _db.Vouchers.Add(rev);
        }

        // ---- Loyalty: undo the points earned and redeemed on the document ----
        if ((doc.PointsEarned != 0 || doc.PointsRedeemed != 0) && doc.CustomerId is { } cid)
            if (await _db.Parties.FirstOrDefaultAsync(p => p.Id == cid, ct) is { } party)
            {
                // The balance moves by the net of the document. Earning 10 and redeeming 4 raised
                // it by 6, so cancelling lowers it by 6. The ledger row records both figures
                // negated.
                party.LoyaltyPoints -= doc.PointsEarned - doc.PointsRedeemed;
                _db.LoyaltyTransactions.Add(new LoyaltyTransaction
                {
                    CompanyId = companyId,
                    PartyId = party.Id,
                    DocumentId = doc.Id,
                    AtUtc = DateTime.UtcNow,
                    Earned = -doc.PointsEarned,
                    Redeemed = -doc.PointsRedeemed,
                    Note = $"Cancelled {doc.Number}"
                });
            }

        // Status, reason and audit row are set after all reversal rows are added, so they are
        // saved in the same SaveChangesAsync and commit with them.
        doc.Status = DocumentStatus.Cancelled;
        doc.CancelReason = reason;
        Audit(companyId, branchId, userId, doc, reason);

        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }

    /// <summary>
    /// The action string comes from the document kind in lower case, so a Sale logs
    /// "sales.sale.cancel". Detail carries number, net amount to two decimals and the reason.
    /// </summary>
    private void Audit(Guid companyId, Guid branchId, Guid userId, SalesDocument doc, string reason)
        => _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = companyId,
            BranchId = branchId,
            UserId = userId,
            NodeId = _node.NodeId,
            AtUtc = DateTime.UtcNow,
            Action = $"sales.{doc.Kind.ToString().ToLowerInvariant()}.cancel",
            Entity = "SalesDocument",
            EntityId = doc.Id,
            Detail = $"{doc.Number} ₹{doc.NetAmount:0.00}: {reason}"
        });

    /// <summary>What a credit note has been used to reconcile against bills.</summary>
    public async Task<decimal> CreditNoteUsedAsync(Guid returnId, CancellationToken ct = default)
        => (await _db.Tenders.Join(_db.SalesDocuments, t => t.DocumentId, d => d.Id, (t, d) => new { t, d })
            .Where(x => x.t.CreditNoteId == returnId && x.d.Status == DocumentStatus.Posted)
            .Select(x => x.t.Amount).ToListAsync(ct)).Sum();

    // ================= Sales return =================

    /// <summary>The customer (any party but a supplier) with this mobile number, or null.</summary>
    public Task<Party?> GetCustomerByMobileAsync(string mobile, CancellationToken ct = default)
        => _db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Mobile == mobile && p.Type != PartyType.Supplier, ct);

    /// <summary>The posted sale of the branch with this printed number, with its lines and tenders, or null.</summary>
    public Task<SalesDocument?> LookupPostedBillAsync(Guid companyId, Guid branchId, string number, CancellationToken ct = default)
        => _db.SalesDocuments.AsNoTracking().Include(d => d.Lines).Include(d => d.Tenders)
            .FirstOrDefaultAsync(d => d.CompanyId == companyId && d.BranchId == branchId && d.Kind == SalesKind.Sales
                                      && d.Status == DocumentStatus.Posted && d.Number == number.Trim(), ct);

    /// <summary>Qty already returned per (item, batch) against a bill.</summary>
    public async Task<Dictionary<(Guid ItemId, Guid? BatchId), decimal>> ReturnedQtyAsync(Guid billId, CancellationToken ct = default)
    {
        // Only posted returns that reference this bill are summed, so a cancelled return gives its
        // quantity back to what can be returned.
        var returns = await _db.SalesLines.Join(_db.SalesDocuments, l => l.DocumentId, d => d.Id, (l, d) => new { l, d })
            .Where(x => x.d.ReferenceDocumentId == billId && x.d.Kind == SalesKind.SalesReturn && x.d.Status == DocumentStatus.Posted)
            .Select(x => new { x.l.ItemId, x.l.BatchId, x.l.Qty }).ToListAsync(ct);
        // Grouping is by item and batch together, so the same item in two batches, or with no
        // batch, keeps separate totals. A bill with no returns yields an empty dictionary.
        return returns.GroupBy(r => (r.ItemId, r.BatchId)).ToDictionary(g => g.Key, g => g.Sum(r => r.Qty));
    }

    /// <summary>
    /// Apply a return to its bill: validate against what was sold (less what's already come back),
    /// copy the original line prices/tax/cost exactly, and refund in cash or as a credit note.
    /// </summary>
    public async Task<SalesDocument> ReturnAsync(Guid companyId, Guid branchId, Guid cashierId, ReturnRequest req,
        bool canOverridePrice, CancellationToken ct = default)
    {
        // Re-submits return the original.
        if (await _db.SalesDocuments.Include(d => d.Lines).Include(d => d.Tenders)
                .FirstOrDefaultAsync(d => d.Id == req.ClientDocumentId, ct) is { } again)
            return again;

        // Lines with zero quantity are dropped before counting, so a request of only zero lines is
        // rejected as empty. Negatives are rejected after that.
        var lines = req.Lines.Where(l => l.Qty != 0).ToList();
        if (lines.Count == 0) throw new PostingException("Enter the quantity returned for at least one item.");
        if (lines.Any(l => l.Qty < 0)) throw new PostingException("Return quantity must be greater than zero.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var br = await _db.Branches.FirstAsync(b => b.Id == branchId, ct);
        // With no date in the request the return is dated with the local date today. The books
        // lock is checked against that return date.
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        if (company.BooksLockedUpTo is { } lk && date <= lk)
            throw new PostingException($"Books are locked up to {lk:dd-MM-yyyy}.");
        // A missing or unrecognised "sales.rounding" setting falls back to NearestRupee, so rounding
        // below always has a mode.
        var roundingMode = Enum.TryParse<RoundingMode>(
            await _settings.GetAsync(companyId, "sales.rounding", branchId), out var rm) ? rm : RoundingMode.NearestRupee;

        SalesDocument doc;
        Party? customer;
        // With a bill, the return copies that bill's pricing, tax split and customer. Without one,
        // it prices items from the catalogue like a new sale.
        if (req.BillId is { } billId)
        {
            // ---------- against a bill ----------
            var bill = await _db.SalesDocuments.AsNoTracking().Include(d => d.Lines)
                           .FirstOrDefaultAsync(d => d.Id == billId && d.BranchId == branchId && d.Kind == SalesKind.Sales, ct)
                       ?? throw new PostingException("Bill not found.");
            // The bill is read untracked, so copying its values onto the return never changes the
            // bill itself.
            if (bill.Status != DocumentStatus.Posted)
                throw new PostingException($"Bill {bill.Number} is {bill.Status.ToString().ToLowerInvariant()}; it cannot be returned.");

            // The customer is taken from the bill, not the request, so a return against a bill
            // always goes to the bill's party (or none).
            customer = bill.CustomerId is { } bc ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == bc, ct) : null;

            // Validate each line against what's left on the bill.
            var already = await ReturnedQtyAsync(bill.Id, ct);
            // Requested quantities are summed per item and batch before comparing, so splitting
            // one item over several lines cannot exceed the limit. For example, sold 5 and already
            // returned 2 leaves 3, and a request for 4 is refused.
            foreach (var g in lines.GroupBy(l => (l.ItemId, l.BatchId)))
            {
                var sold = bill.Lines.Where(x => x.ItemId == g.Key.ItemId && x.BatchId == g.Key.BatchId).Sum(x => x.Qty);
                // A zero sold total, whether the pair is absent or its lines sum to zero, is
                // treated as not on the bill.
                if (sold == 0) throw new PostingException("An item on the return is not on the bill.");
                // A pair with no earlier returns is missing from the dictionary, so
                // GetValueOrDefault makes the already-returned figure zero.
                var left = sold - already.GetValueOrDefault(g.Key);
                if (g.Sum(x => x.Qty) > left)
                    throw new PostingException($"{bill.Lines.First(x => x.ItemId == g.Key.ItemId).ItemName}: only {left:0.###} can be returned (sold {sold:0.###}, already returned {sold - left:0.###}).");
            }

            // The return keeps the bill's pricing mode, salesman and tax type, then copies supply
            // state and customer details so its tax treatment matches the bill.
            doc = NewReturnDoc(companyId, branchId, cashierId, req, date, bill.PricingMode, customer, bill);
            doc.TaxType = bill.TaxType;
            doc.PlaceOfSupply = bill.PlaceOfSupply;
            doc.IsInterState = bill.IsInterState;
            doc.CustomerName = bill.CustomerName;
            doc.CustomerMobile = bill.CustomerMobile;
            doc.CustomerAddress = bill.CustomerAddress;
            doc.CustomerGstin = bill.CustomerGstin;
            doc.ReferenceDocumentId = bill.Id;
            doc.ReferenceNumber = bill.Number;

            // Copy the original lines (price, tax split, cost) scaled by the returned share.
            var n = 0;
            foreach (var l in lines)
            {
                // A named source line is used if it exists on the bill. Otherwise the first bill
                // line with the same item and batch is taken, which the validation above
                // guarantees exists.
                var src = l.SourceLineId is { } sid ? bill.Lines.FirstOrDefault(x => x.Id == sid) : null;
                src ??= bill.Lines.First(x => x.ItemId == l.ItemId && x.BatchId == l.BatchId);
                // Amounts are scaled by the returned share of that line and rounded to two places.
                // Returning 1 of 4 gives f = 0.25, so a taxable 400.00 becomes 100.00 and CGST
                // 36.00 becomes 9.00. Unit price, rates and cost are copied unscaled.
                var f = src.Qty == 0 ? 0 : l.Qty / src.Qty;   // fraction of the bill line being returned
                doc.Lines.Add(new SalesLine
                {
                    DocumentId = doc.Id, LineNo = ++n,
                    ItemId = src.ItemId, BatchId = src.BatchId,
                    ItemCode = src.ItemCode, ItemName = src.ItemName, LocalName = src.LocalName, HsnCode = src.HsnCode,
                    UnitCode = src.UnitCode,
                    Qty = l.Qty, Mrp = src.Mrp, Price = src.Price, PriceIncludesTax = src.PriceIncludesTax,
                    DiscountPercent = src.DiscountPercent,
                    DiscountAmount = GstCalculator.R2(src.DiscountAmount * f), BillDiscountShare = GstCalculator.R2(src.BillDiscountShare * f),
                    TaxableAmount = GstCalculator.R2(src.TaxableAmount * f),
                    GstPercent = src.GstPercent, CgstAmount = GstCalculator.R2(src.CgstAmount * f), SgstAmount = GstCalculator.R2(src.SgstAmount * f),
                    IgstAmount = GstCalculator.R2(src.IgstAmount * f),
                    CessPercent = src.CessPercent, CessAmount = GstCalculator.R2(src.CessAmount * f),
                    LandingCost = src.LandingCost, Profit = GstCalculator.R2(src.Profit * f),
                    SalesmanId = src.SalesmanId
                });
                // Line net is rebuilt from the already rounded parts, so it always equals taxable
                // plus all taxes as stored on the line.
                doc.Lines[^1].NetAmount = doc.Lines[^1].TaxableAmount + doc.Lines[^1].CgstAmount +
                                          doc.Lines[^1].SgstAmount + doc.Lines[^1].IgstAmount + doc.Lines[^1].CessAmount;
            }

            // Gross is recomputed as price times returned quantity per line, not scaled from the
            // bill's gross.
            doc.GrossAmount = doc.Lines.Sum(x => GstCalculator.R2(x.Price * x.Qty));
            doc.ItemDiscount = doc.Lines.Sum(x => x.DiscountAmount);
            doc.BillDiscount = doc.Lines.Sum(x => x.BillDiscountShare);
            doc.TaxableAmount = doc.Lines.Sum(x => x.TaxableAmount);
            doc.CgstAmount = doc.Lines.Sum(x => x.CgstAmount);
            doc.SgstAmount = doc.Lines.Sum(x => x.SgstAmount);
            doc.IgstAmount = doc.Lines.Sum(x => x.IgstAmount);
            doc.CessAmount = doc.Lines.Sum(x => x.CessAmount);
            // The exact total is the sum of line nets. The document net is that total rounded by
            // the configured mode, and RoundOff holds the difference, positive when rounding
            // raised the figure.
            var exact = doc.Lines.Sum(x => x.NetAmount);
            doc.NetAmount = GstCalculator.Round(exact, roundingMode);
            doc.RoundOff = doc.NetAmount - exact;
            doc.MrpTotal = doc.Lines.Sum(x => GstCalculator.R2(x.Mrp * x.Qty));
            doc.Profit = doc.Lines.Sum(x => x.Profit);
        }
        else
        {
            // ---------- without a bill: goods brought back, no reference ----------
            customer = req.CustomerId is { } cid
                ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == cid, ct) : null;
            // When no customer id resolves, a mobile match is tried, skipping vendor parties so a
            // supplier is never picked as the customer.
            if (customer is null && !string.IsNullOrWhiteSpace(req.CustomerMobile))
                customer = await _db.Parties.FirstOrDefaultAsync(p => p.Mobile == req.CustomerMobile && p.Type != PartyType.Supplier, ct);

            // Place of supply falls back from the branch's state to the company's. The customer's
            // state, when known, decides whether the return is inter-state.
            var supplierState = br.Address.StateCode ?? company.Address.StateCode ?? "";
            var toState = customer?.Address.StateCode ?? supplierState;
            var isInter = GstCalculator.IsInterState(supplierState, toState);

            var itemIds = lines.Select(l => l.ItemId).Distinct().ToList();
            // Items, batches, tax rates and unit codes are each loaded in one query keyed by id,
            // so the loop below does no database reads.
            var items = await _db.Items.Include(i => i.PriceTiers).Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
            var batchIds = lines.Where(l => l.BatchId is not null).Select(l => l.BatchId!.Value).ToList();
            var batches = await _db.Batches.Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
            var taxIds = items.Values.Select(i => i.TaxRateId).Distinct().ToList();
            var taxRates = await _db.TaxRates.Where(t => taxIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
            var unitIds = items.Values.Select(i => i.UnitId).Distinct().ToList();
            var units = await _db.Units.Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code, ct);

            var calcLines = new List<LineInput>();
            var resolved = new List<(ReturnLineRequest L, Item I, Batch? B, decimal Price, decimal Mrp, decimal Gst, decimal Cess, (decimal Cost, bool Over) R)>();
            foreach (var l in lines)
            {
                if (!items.TryGetValue(l.ItemId, out var it)) throw new PostingException("An item on the return no longer exists.");
                Batch? b = l.BatchId is { } bid && batches.TryGetValue(bid, out var bb) ? bb : null;

                // Batch MRP and prices win only when positive; otherwise the item's values are
                // used. Wholesale falls back from batch wholesale to item wholesale to item sale
                // price.
                var mrp = b is { Mrp: > 0 } ? b.Mrp : it.Mrp;
                var price = req.PricingMode == PricingMode.Wholesale
                    ? (b is { WholesalePrice: > 0 } ? b.WholesalePrice : it.WholesalePrice > 0 ? it.WholesalePrice : it.SalePrice)
                    : (b is { SalePrice: > 0 } ? b.SalePrice : it.SalePrice);
                // The chosen price is passed through TierPrice with mode and quantity, and its
                // result becomes the default rate for the line.
                price = StockService.TierPrice(it, req.PricingMode, l.Qty, price);

                var basePrice = price;
                var overridden = false;
                // An override counts only when the requested price differs from the computed one,
                // so sending back the same rate needs no permission and is not flagged.
                if (l.Price is { } o && o != price)
                {
                    if (!canOverridePrice) throw new PostingException($"Price change not allowed for {it.Name}.");
                    if (o <= 0) throw new PostingException($"{it.Name}: enter a valid rate.");
                    basePrice = o; overridden = true;
                }

                // An item whose tax rate is not found is charged zero GST and cess rather than
                // rejected.
                var tax = taxRates.GetValueOrDefault(it.TaxRateId);
                var gst = tax?.GstPercent ?? 0m;
                var cess = tax?.CessPercent ?? 0m;
                var cost = b is { LandingCost: > 0 } ? b.LandingCost : it.LandingCost;
                // calcLines and resolved are filled in the same order, one entry per request line,
                // so index i in the calculator's result matches index i in resolved below.
                calcLines.Add(new LineInput(l.Qty, basePrice, it.PriceIncludesTax, gst, cess, l.DiscountPercent, l.DiscountAmount, mrp, cost));
                resolved.Add((l, it, b, basePrice, mrp, gst, cess, (cost, overridden)));
            }

            // All lines go through GstCalculator together, so discounts, tax splits, rounding and
            // totals follow the same rules as a fresh bill.
            var totals = GstCalculator.Calculate(new BillInput(calcLines, isInter, 0m, 0m, null, 0m, roundingMode));

            doc = NewReturnDoc(companyId, branchId, cashierId, req, date, req.PricingMode, customer, null);
            doc.PlaceOfSupply = toState;
            doc.IsInterState = isInter;
            doc.CustomerName = customer?.Name ?? req.CustomerName;
            doc.CustomerMobile = customer?.Mobile ?? req.CustomerMobile;
            doc.CustomerAddress = customer?.Address.Line1;
            doc.CustomerGstin = customer?.Gstin;
            for (var i = 0; i < resolved.Count; i++)
            {
                var (l, it, b, price, mrp, gst, cess, rest) = resolved[i];
                // Amounts come from the calculator's line result, while identity, rates and cost
                // come from the resolved tuple at the same index.
                var lr = totals.Lines[i];
                doc.Lines.Add(new SalesLine
                {
                    DocumentId = doc.Id, LineNo = i + 1,
                    ItemId = it.Id, BatchId = b?.Id,
                    ItemCode = it.Code, ItemName = it.Name, LocalName = it.LocalName, HsnCode = it.HsnCode,
                    UnitCode = units.GetValueOrDefault(it.UnitId, "NOS"),
                    Qty = l.Qty, Mrp = mrp, Price = price, PriceIncludesTax = it.PriceIncludesTax,
                    DiscountPercent = l.DiscountPercent, DiscountAmount = lr.Discount, BillDiscountShare = lr.BillDiscountShare,
                    TaxableAmount = lr.Taxable,
                    GstPercent = gst, CgstAmount = lr.Cgst, SgstAmount = lr.Sgst, IgstAmount = lr.Igst,
                    CessPercent = cess, CessAmount = lr.Cess, NetAmount = lr.Net,
                    LandingCost = rest.Cost, Profit = lr.Profit, PriceOverridden = rest.Over
                });
            }
            doc.GrossAmount = totals.Gross; doc.ItemDiscount = totals.ItemDiscount; doc.BillDiscount = totals.BillDiscount;
            doc.TaxableAmount = totals.Taxable; doc.CgstAmount = totals.Cgst; doc.SgstAmount = totals.Sgst; doc.IgstAmount = totals.Igst;
            doc.CessAmount = totals.Cess; doc.RoundOff = totals.RoundOff; doc.NetAmount = totals.Net;
            doc.MrpTotal = totals.MrpTotal; doc.Profit = totals.Profit;
        }

        // Savings is clamped at zero, so a return with no MRP or one priced above MRP never shows
        // negative savings.
        doc.Savings = Math.Max(0m, doc.MrpTotal - doc.NetAmount);
        doc.TotalQty = doc.Lines.Sum(l => l.Qty);
        doc.TotalItems = doc.Lines.Count;

        // This runs after both branches, so a return that scales or computes to nothing is refused
        // before any tender or number is created.
        if (doc.NetAmount <= 0) throw new PostingException("Return value must be greater than zero.");
        if (req.RefundMode == RefundMode.Adjust && customer == null)
            throw new PostingException("Adjusting against the balance needs a customer account.");
        // A credit note can be entered without naming the bill — but then it needs a customer to
        // adjust against, or must be refunded to cash.
        if (req.RefundMode != RefundMode.Cash && customer == null && req.BillId is null)
            throw new PostingException("A credit note without a bill needs a customer (mobile) — or refund in cash.");

        // FirstOrDefaultAsync gives Guid.Empty when the company has no system cash account, and
        // the tender then carries a null account instead.
        var cashAccountId = await _db.Accounts.Where(a => a.CompanyId == companyId && a.System == SystemAccount.Cash)
            .Select(a => a.Id).FirstOrDefaultAsync(ct);
        // A cash refund is recorded as fully paid. A credit note or adjustment leaves the whole
        // net as BalanceDue, which is what can later be used against bills.
        if (req.RefundMode == RefundMode.Cash)
        {
            doc.Tenders.Add(new Tender { DocumentId = doc.Id, Type = TenderType.Cash, Amount = doc.NetAmount,
                AccountId = cashAccountId == Guid.Empty ? null : cashAccountId, Reference = "Cash refund" });
            doc.PaidAmount = doc.NetAmount;
        }
        else
        {
            doc.Tenders.Add(new Tender { DocumentId = doc.Id, Type = TenderType.CreditNote, Amount = doc.NetAmount,
                Reference = req.RefundMode == RefundMode.Adjust ? "Adjusted to balance" : "Credit note" });
            doc.BalanceDue = doc.NetAmount;
        }

        // Number and day serial are taken inside the transaction, just before the document is
        // added. The count excludes the new return, so the first return of the day gets serial 1.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        doc.Number = await _numbers.NextAsync(companyId, branchId, DocumentType.SalesReturn, date, company.FinancialYearStartMonth, ct);
        doc.DaySerial = await _db.SalesDocuments.CountAsync(d => d.BranchId == branchId && d.Date == date && d.Kind == SalesKind.SalesReturn, ct) + 1;
        _db.SalesDocuments.Add(doc);
        // Posting receives the already built document and the resolved customer. The adjustment
        // below looks only at tracked, unsaved rows that posting leaves in the context for this
        // document.
        await _posting.PostPreparedAsync(doc, customer, ct);
        // An adjusted return is set off against the customer's open bills.
        if (req.RefundMode == RefundMode.Adjust && customer is not null)
            await AllocateAgainstReceivablesAsync(doc, customer, date, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }

    private SalesDocument NewReturnDoc(Guid companyId, Guid branchId, Guid cashierId, ReturnRequest req,
        DateOnly date, PricingMode mode, Party? customer, SalesDocument? bill) => new()
    {
        Id = req.ClientDocumentId,
        CompanyId = companyId,
        BranchId = branchId,
        NodeId = _node.NodeId,
        Kind = SalesKind.SalesReturn,
        TaxType = bill?.TaxType ?? InvoiceTaxType.B2C,
        Status = DocumentStatus.Posted,
        Date = date,
        BilledAtUtc = DateTime.UtcNow,
        PricingMode = mode,
        CustomerId = customer?.Id,
        SalesmanId = bill?.SalesmanId,
        CashierId = cashierId,
        Remarks = string.IsNullOrWhiteSpace(req.Remarks) ? null : req.Remarks.Trim()
    };

    /// <summary>Mirror an "adjust" return against the customer's oldest open bills (FIFO).</summary>
    private async Task AllocateAgainstReceivablesAsync(SalesDocument doc, Party customer, DateOnly date, CancellationToken ct)
    {
        // The return's own open bill and voucher are looked up among tracked entities not yet
        // saved. If either is absent, the method returns without allocating anything.
        var payable = _db.OpenBills.Local.FirstOrDefault(b => b.DocumentId == doc.Id);
        var voucher = _db.Vouchers.Local.FirstOrDefault(v => v.SourceDocumentId == doc.Id);
        if (payable is null || voucher is null) return;
        // All receivable bills of the customer are loaded and filtered in memory to those with
        // something outstanding, oldest date first and bill number breaking ties.
        var open = (await _db.OpenBills.Where(b => b.PartyId == customer.Id && b.IsReceivable).ToListAsync(ct))
            .Where(b => b.Amount - b.Settled > 0).OrderBy(b => b.BillDate).ThenBy(b => b.BillNo).ToList();
        decimal left = payable.Amount - payable.Settled;
        foreach (var b in open)
        {
            if (left <= 0) break;
            // Each bill takes as much as is left, up to its outstanding amount. A 500 credit
            // against bills owing 300 and 400 settles the first fully, 200 of the second, then
            // stops.
            var part = Math.Min(left, b.Amount - b.Settled);
            b.Settled += part; payable.Settled += part; left -= part;
            _db.BillAllocations.Add(new BillAllocation { OpenBillId = b.Id, VoucherId = voucher.Id, Date = date, Amount = part });
            // Every step writes a matching pair of allocations on the return's voucher, one to the
            // customer's bill and one to the credit note's own open bill, so both sides settle by
            // the same amount.
            _db.BillAllocations.Add(new BillAllocation { OpenBillId = payable.Id, VoucherId = voucher.Id, Date = date, Amount = part });
        }
    }

    // ================= Quotation / Sales Order → Invoice =================

    /// <summary>
    /// Pull an estimate (or sales order) onto an invoice: the lines are priced and charged exactly as
    /// they were quoted, we don't re-price them at today's rates, and the source document is locked
    /// so it can't be converted twice.
    /// </summary>
    public async Task<SalesDocument> ConvertQuotationAsync(Guid companyId, Guid branchId, Guid cashierId, Guid quotationId,
        Guid clientDocumentId, IReadOnlyList<TenderRequest> tenders, bool canOverridePrice, CancellationToken ct = default)
    {
        // The lookup matches only documents of kind Quotation in this branch; it is read untracked
        // because its lines are copied into a new request, not changed.
        var q = await _db.SalesDocuments.AsNoTracking().Include(d => d.Lines)
                    .FirstOrDefaultAsync(d => d.Id == quotationId && d.BranchId == branchId && d.Kind == SalesKind.Quotation, ct)
                ?? throw new PostingException("Quotation not found.");
        if (q.Status != DocumentStatus.Posted) throw new PostingException($"Quotation {q.Number} is {q.Status.ToString().ToLowerInvariant()}.");

        var terms = await _db.QuotationTerms.FirstOrDefaultAsync(t => t.DocumentId == q.Id, ct);
        // The invoice number stamped on the terms is the first guard against a second conversion.
        // The reference check below is the second.
        if (terms?.ConvertedInvoiceNo is { } existing)
            throw new PostingException($"Quotation {q.Number} is already converted to invoice {existing}.");

        // A posted sale already pointing at this quotation blocks conversion, except one carrying
        // the same client document id as this request.
        var byRef = await _db.SalesDocuments.Where(d => d.ReferenceDocumentId == q.Id && d.Kind == SalesKind.Sales
                                                       && d.Status == DocumentStatus.Posted && d.Id != clientDocumentId)
            .Select(d => d.Number).FirstOrDefaultAsync(ct);
        if (byRef is not null) throw new PostingException($"Quotation {q.Number} is already converted to invoice {byRef}.");

        // The request reuses the quotation's quantities, prices, discounts, charges and customer
        // fields line for line.
        var req = new SaleRequest(
            ClientDocumentId: clientDocumentId,
            Kind: SalesKind.Sales,
            Lines: q.Lines.OrderBy(l => l.LineNo)
                .Select(l => new SaleLineRequest(l.ItemId, l.Qty, l.BatchId, l.Price, l.DiscountPercent,
                    l.DiscountPercent > 0 ? 0 : l.DiscountAmount, l.FreeQty, l.SalesmanId, l.SerialNumbers, null)).ToList(),
            Tenders: tenders,
            CustomerId: q.CustomerId,
            CustomerName: q.CustomerName,
            CustomerMobile: q.CustomerMobile,
            PricingMode: q.PricingMode,
            TaxType: q.TaxType,
            PlaceOfSupply: q.PlaceOfSupply,
            BillDiscountAmount: q.BillDiscount,
            LessAmount: q.LessAmount,
            FreightAmount: q.Freight.Amount,
            FreightGstPercent: q.Freight.GstPercent,
            LoadingAmount: q.Loading.Amount,
            LoadingGstPercent: q.Loading.GstPercent,
            SalesmanId: q.SalesmanId,
            ReferenceDocumentId: q.Id,
            Remarks: $"Against quotation {q.Number}");

        // The invoice is created and posted by SalesPostingService; the stamp below is written
        // only after that call returns without throwing.
        var inv = await _posting.PostAsync(companyId, branchId, cashierId, req, canOverridePrice, ct);
        inv.ReferenceNumber = q.Number;     // carried so the invoice prints "ref quotation no."

        // The conversion is stamped once, on the quotation, so it can't be converted twice.
        if (terms is null)
        {
            // Terms are created when the quotation never had any, so the conversion stamp always
            // has a row to live on.
            terms = new QuotationTerms { CompanyId = companyId, BranchId = branchId, DocumentId = q.Id };
            _db.QuotationTerms.Add(terms);
        }
        // Id, number and time are all stamped together. Both CancelAsync and the check above read
        // this stamp to refuse later changes to the quotation.
        terms.ConvertedInvoiceId = inv.Id;
        terms.ConvertedInvoiceNo = inv.Number;
        terms.ConvertedAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
        return inv;
    }
}
