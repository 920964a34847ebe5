/*
 * Posts supplier purchase bills, purchase returns and purchase orders. Every request is checked
 * and priced line by line with CalcLine, and freight and loading are spread into each line's
 * landing cost. It is numbered and then posted: stock movements, lot batches, a purchase or
 * debit-note voucher, an optional payment or receipt voucher, and open-bill tracking. PostAsync,
 * ReplaceAsync and CancelAsync each run one database transaction and call SaveChanges only at the
 * end, so a PostingException thrown midway leaves nothing committed. ReplaceAsync is a cancel
 * (CancelCoreAsync) followed by a fresh post under the old number. The system ledger ids are
 * resolved once and cached for the life of the service instance.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Parties;
using BririVex.Domain.Pricing;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Posting for the Purchases module.
///
/// A Purchase posts: lot-tracked stock receipt, a purchase ledger voucher with GSTIN-gated
/// input tax credit, payment voucher when paid on the spot, supplier bill tracking and an
/// optional update of the item's purchase / landing cost and batch rates.
///
/// A Purchase Return posts: stock outward on the chosen lot, a debit note voucher and, when
/// the cash refund is received, a receipt voucher.
///
/// A Purchase Order posts nothing — it never touches stock, ledgers or bill tracking, so it
/// can never double-count against the eventual purchase.
/// </summary>
public sealed class PurchasePostingService
{
    private readonly BririVexDbContext _db;
    private readonly DocumentNumberService _numbers;
    private readonly StockService _stock;
    private readonly SettingsService _settings;
    /// <summary>
    /// Cache of system ledger ids filled by SystemAccountAsync. It is keyed only by SystemAccount,
    /// so an entry found here is returned without querying the database again.
    /// </summary>
    private readonly Dictionary<SystemAccount, Guid> _accounts = new();

    public PurchasePostingService(BririVexDbContext db, DocumentNumberService numbers,
        StockService stock, SettingsService settings)
    {
        _db = db;
        _numbers = numbers;
        _stock = stock;
        _settings = settings;
    }

    // ── pure calculation ─────────────────────────────────────────

    public static PurchaseLineCalc CalcLine(PurchaseLineRequest l,
        decimal gstPercent, decimal cessPercent, bool inclusive, bool interState)
    {
        // A PerPack of zero or less counts as 1, so pack-priced and unit-priced rows use the same
        // arithmetic. Example: 2 packs of 10 give qty 20.
        var perPack = l.PerPack <= 0 ? 1m : l.PerPack;
        var qty = l.Packs * perPack;
        // The per-unit rate is kept to 4 decimals because a pack rate divided by the pack size
        // often does not come out even. Example: a pack rate of 118 over 10 per pack gives 11.8.
        var rate = Math.Round(l.PackRate / perPack, 4, MidpointRounding.AwayFromZero);
        var gross = GstCalculator.R2(l.Packs * l.PackRate);
        // A discount percentage takes precedence over a flat discount amount. Example: a gross of
        // 300 at 10% gives a discount of 30, and any DiscountAmount on the row is ignored.
        var disc = l.DiscountPercent > 0 ? GstCalculator.R2(gross * l.DiscountPercent / 100m)
                                         : GstCalculator.R2(l.DiscountAmount);
        // The special discount is added on top of the regular discount, and the total is capped at
        // gross so the line net never goes negative. Example: gross 100, discount 80 and special
        // 30 give a discount of 100.
        disc = Math.Min(gross, disc + GstCalculator.R2(l.SpecialDiscount));
        var lineNet = gross - disc;
        // For tax-inclusive rates the taxable value is backed out of the net. Example: a net of
        // 236 at 18% GST gives 236 × 100 / 118 = 200 taxable and 36 GST.
        var taxable = inclusive && gstPercent + cessPercent > 0
            ? GstCalculator.R2(lineNet * 100m / (100m + gstPercent + cessPercent))
            : lineNet;
        var gst = GstCalculator.R2(taxable * gstPercent / 100m);
        var cess = GstCalculator.R2(taxable * cessPercent / 100m);
        decimal cgst, sgst, igst;
        // Whatever residue rounding leaves between the net and taxable + GST + cess is added to
        // the GST. This makes Net equal lineNet exactly for inclusive rates.
        if (inclusive && gstPercent + cessPercent > 0)
        {
            // Absorb the rounding difference in the GST so the line adds up to the inclusive amount.
            var roundingDiff = lineNet - (taxable + gst + cess);
            gst += roundingDiff;
        }
        (cgst, sgst, igst) = GstCalculator.Split(gst, interState);
        var net = taxable + gst + cess;
        var freeQty = l.FreeQty;
        // Landing cost here is taxable value per unit, with free units included so that they
        // dilute the cost. Example: taxable 200 over 20 bought and 0 free gives 10. When the lines
        // are posted, ApplyLandingCost replaces this value with one that includes freight.
        decimal landingPerUnit = (qty + freeQty) > 0 ? Math.Round(taxable / (qty + freeQty), 4, MidpointRounding.AwayFromZero) : 0;
        return new PurchaseLineCalc(qty, rate, gross, disc, taxable, cgst, sgst, igst, cess, net, landingPerUnit);
    }

    public static (decimal Gross, decimal Cgst, decimal Sgst, decimal Igst) FreightTax(
        decimal freight, decimal pct, bool inter)
    {
        // The first value of the returned tuple is the GST on the freight, not freight plus GST.
        // Example: freight 500 at 18% gives 90, which is split into CGST and SGST, or put wholly
        // into IGST for an inter-state bill.
        var gst = GstCalculator.R2(freight * pct / 100m);
        var (c, s, i) = GstCalculator.Split(gst, inter);
        return (gst, c, s, i);
    }

    // ── API ──────────────────────────────────────────────────────

    public async Task<PurchaseDocument> PostAsync(Guid companyId, Guid branchId, Guid userId,
        PurchaseRequest req, CancellationToken ct = default)
    {
        // The client supplies the document id, so a repeated request finds the document already
        // posted and gets it back unchanged instead of posting it twice. This lookup happens
        // before the transaction opens.
        var existing = await _db.PurchaseDocuments.Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == req.ClientDocumentId, ct);
        if (existing is not null) return existing;

        // Everything below, including the numbering and all the postings, commits together or not
        // at all.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var doc = await BuildAndPostAsync(companyId, branchId, userId, req, null, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }

    public async Task<PurchaseDocument> ReplaceAsync(Guid companyId, Guid branchId, Guid userId,
        Guid id, PurchaseRequest req, CancellationToken ct = default)
    {
        var old = await _db.PurchaseDocuments.Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id && d.BranchId == branchId, ct)
            ?? throw new PostingException("The document was not found.");
        // A cancelled document has already had its postings reversed, so editing it would reverse
        // them a second time.
        if (old.Status == DocumentStatus.Cancelled)
            throw new PostingException("This document is cancelled and cannot be edited.");
        if (old.Kind != req.Kind)
            throw new PostingException("Document type cannot be changed.");

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The old number is captured here so the corrected copy can take it over, while the old,
        // cancelled row is renamed.
        var number = old.Number;
        // Cancelling first reverses stock, vouchers and open bills. This also means the rebuild
        // below sees the old document as cancelled in its duplicate-invoice and earlier-returns
        // checks.
        await CancelCoreAsync(old, userId, "Edited — replaced by a corrected copy", ct);
        // Counts earlier renamed copies to choose the suffix. Example: the first edit of P-12
        // renames it P-12~1; editing the new P-12 later finds P-12~1 and renames that one P-12~2.
        var gen = await _db.PurchaseDocuments.CountAsync(d =>
            d.BranchId == branchId && d.Kind == old.Kind && d.Number.StartsWith(number + "~"), ct) + 1;
        old.Number = $"{number}~{gen}";
        // Saving the rename and the cancellation before the rebuild frees the number and makes the
        // database queries in BuildAndPostAsync see the old row as cancelled. This save is inside
        // the transaction, so a failed rebuild rolls it back too.
        await _db.SaveChangesAsync(ct);
        // The copy gets a new id so it becomes a new row rather than colliding with the cancelled
        // one. Passing the old number as keepNumber skips taking a new number from the sequence.
        var doc = await BuildAndPostAsync(companyId, branchId, userId,
            req with { ClientDocumentId = Ids.New() }, number, ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }

    public async Task CancelAsync(Guid branchId, Guid userId, Guid id, string reason, CancellationToken ct = default)
    {
        // The reason is required because it is written into the remarks and into every reversal
        // voucher's narration.
        if (string.IsNullOrWhiteSpace(reason)) throw new PostingException("Enter the reason for cancelling.");
        var doc = await _db.PurchaseDocuments.Include(d => d.Lines)
            .FirstOrDefaultAsync(d => d.Id == id && d.BranchId == branchId, ct)
            ?? throw new PostingException("The document was not found.");
        if (doc.Status == DocumentStatus.Cancelled)
            throw new PostingException("This document is already cancelled.");
        // The checks above run before the transaction opens. Only the reversal itself runs inside
        // it.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        await CancelCoreAsync(doc, userId, reason.Trim(), ct);
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>One document with its lines, read without tracking; null when the id is unknown.</summary>
    public Task<PurchaseDocument?> LoadAsync(Guid id, CancellationToken ct = default)
        => _db.PurchaseDocuments.AsNoTracking().Include(d => d.Lines).FirstOrDefaultAsync(d => d.Id == id, ct);

    /// <summary>
    /// A purchase bill of the branch with its lines, each carrying how much of its item can still
    /// be returned. Null when the id is not a bill of this branch.
    /// </summary>
    public async Task<object?> ReturnableAsync(Guid branchId, Guid id, CancellationToken ct = default)
    {
        // Because of the kind and branch filters, an id that belongs to a return document or to
        // another branch also gives null.
        var doc = await _db.PurchaseDocuments.AsNoTracking().Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id && x.Kind == PurchaseKind.Bill && x.BranchId == branchId, ct);
        if (doc is null) return null;
        // The quantities already returned (live purchase returns against this bill), per item.
        var returned = await _db.PurchaseDocuments.AsNoTracking()
            .Where(x => x.ReferenceDocumentId == id && x.Kind == PurchaseKind.Return && x.Status != DocumentStatus.Cancelled)
            .SelectMany(x => x.Lines)
            .Select(l => new { l.ItemId, l.Qty, l.FreeQty })
            .ToListAsync(ct);
        // Remaining is computed per item across all of its lines. For example, lines of 10+2 and 5
        // for one item, minus returns totalling 4, gives 13. Returned items that are not on this
        // invoice are ignored.
        var left = doc.Lines.GroupBy(l => l.ItemId).ToDictionary(g => g.Key,
            g => g.Sum(l => l.Qty + l.FreeQty) - returned.Where(r => r.ItemId == g.Key).Sum(r => r.Qty + r.FreeQty));
        // Lines sharing an item each show that item's whole remaining figure. The lookup always
        // succeeds because the keys come from these same lines.
        return new
        {
            doc.Id, doc.Number, doc.Date, doc.SupplierId, doc.SupplierInvoiceNo,
            doc.RatesIncludeTax, doc.IsTaxInvoice,
            lines = doc.Lines.OrderBy(l => l.LineNo).Select(l => new { Line = l,
                RemainingBase = left[l.ItemId] })
        };
    }

    /// <summary>
    /// Headline figures of a filtered register: the number of documents, and the line count and
    /// the cost and net totals of those documents. When cancelled documents are listed, they add
    /// nothing to the totals.
    /// </summary>
    public static async Task<(int count, Dictionary<string, decimal> lines)> TotalsAsync(
        BririVexDbContext db, IQueryable<PurchaseDocument> docs, bool includeCancelled, CancellationToken ct = default)
    {
        var count = await docs.CountAsync(ct);
        var live = includeCancelled ? docs.Where(d => d.Status != DocumentStatus.Cancelled) : docs;
        return (count, new Dictionary<string, decimal>
        {
            ["lines"] = await live.SelectMany(d => d.Lines).CountAsync(ct),
            ["totalCost"] = await live.Select(d => d.TaxableAmount).SumExactAsync(db, ct),
            ["netAmount"] = await live.Select(d => d.NetAmount).SumExactAsync(db, ct),
        });
    }

    // ── core ─────────────────────────────────────────────────────

    private async Task<PurchaseDocument> BuildAndPostAsync(Guid companyId, Guid branchId, Guid userId,
        PurchaseRequest req, string? keepNumber, CancellationToken ct)
    {
        // ---- normalise & sanity-check -------------------------------------
        var lines = req.Lines.Where(l => l.ItemId != Guid.Empty).ToList();
        // Rows without an item are dropped first, so blank grid rows neither count as lines nor
        // fail the checks that follow.
        if (lines.Count == 0) throw new PostingException("Add at least one item.");
        if (lines.Any(l => l.Packs <= 0)) throw new PostingException("Quantity must be greater than zero on every row.");
        if (lines.Any(l => l.PerPack < 0 || l.PackRate < 0 || l.FreeQty < 0 || l.DiscountAmount < 0 ||
                           l.SpecialDiscount < 0 || l.Mrp < 0 || l.SalePrice < 0 || l.WholesalePrice < 0))
            throw new PostingException("Rates, quantities and discounts cannot be negative.");
        if (lines.Any(l => l.DiscountPercent < 0 || l.DiscountPercent > 100))
            throw new PostingException("Discount % must be between 0 and 100.");
        // Document-level amounts get the same non-negative rule as the line amounts. A negative
        // freight or paid amount would unbalance the voucher arithmetic further down.
        if (req.FreightAmount < 0 || req.LoadingAmount < 0 || req.SpecialDiscount < 0 ||
            req.PaidAmount < 0 || req.FreightGstPercent < 0)
            throw new PostingException("Freight, loading, discount and paid amounts cannot be negative.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var branch = await _db.Branches.FirstAsync(b => b.Id == branchId, ct);
        // With no date given, the server's local date is used.
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        // Orders are exempt from the book lock because they post nothing to the books.
        if (company.BooksLockedUpTo is { } lockedTill && date <= lockedTill && req.Kind != PurchaseKind.Order)
            throw new PostingException($"Books are locked up to {lockedTill:dd-MM-yyyy}.");

        var supplier = await _db.Parties.FirstOrDefaultAsync(p => p.Id == req.SupplierId, ct)
            ?? throw new PostingException("Select the supplier.");
        // Any party type other than Customer is accepted as a supplier.
        if (supplier.Type == PartyType.Customer)
            throw new PostingException($"{supplier.Name} is a customer, not a supplier.");

        var invNo = (req.SupplierInvoiceNo ?? "").Trim();
        // Only bills that carry a supplier invoice number are checked for duplicates. Cancelled
        // bills and this same document id are excluded, so a retried or replaced bill does not
        // clash with itself.
        if (req.Kind == PurchaseKind.Bill && invNo.Length > 0)
        {
            var dup = await _db.PurchaseDocuments.AnyAsync(d =>
                d.SupplierId == supplier.Id && d.Kind == PurchaseKind.Bill
                && d.SupplierInvoiceNo == invNo && d.Status != DocumentStatus.Cancelled
                && d.Id != req.ClientDocumentId, ct);
            if (dup) throw new PostingException(
                $"Bill no {invNo} of {supplier.Name} is already entered. Open it from Purchase Details to edit.");
        }

        // Whether to levy IGST depends on where the stock goes AND where it came from.
        var ourState = branch.Address.StateCode ?? company.Address.StateCode ?? "";
        // The supplier's state falls back to the first two characters of its GSTIN when the
        // address has no state code. A missing or too-short GSTIN leaves it null for IsInterState
        // to handle.
        var theirState = supplier.Address.StateCode
            ?? (supplier.Gstin is { Length: >= 2 } gstin ? gstin[..2] : null);
        // Inter-state decides whether every line and the freight are taxed as IGST or as CGST plus
        // SGST.
        var inter = GstCalculator.IsInterState(ourState, theirState);

        var itemIds = lines.Select(l => l.ItemId).Distinct().ToList();
        var items = await _db.Items.Where(i => itemIds.Contains(i.Id)).ToDictionaryAsync(i => i.Id, ct);
        var taxRates = await _db.TaxRates.ToListAsync(ct);
        // The lookup is keyed by tax rate id. The lines use it to read the cess of the item's own
        // tax rate.
        var taxById = taxRates.ToDictionary(t => t.Id);

        // Return against a specific bill: cap the quantity at what was bought, less
        // anything already returned against that bill.
        PurchaseDocument? reference = null;
        var returnable = new Dictionary<Guid, decimal>();
        // A reference is optional. A bill may point to an order and a return may point to a bill.
        // Any other pairing, or an order with a reference at all, is rejected below.
        if (req.ReferenceDocumentId is { } refId)
        {
            reference = await _db.PurchaseDocuments.Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.Id == refId, ct)
                ?? throw new PostingException("The referenced document was not found.");
            if (reference.Status == DocumentStatus.Cancelled)
                throw new PostingException($"{reference.Number} is cancelled.");
            if (reference.SupplierId != supplier.Id)
                throw new PostingException($"{reference.Number} belongs to another supplier.");
            // The kind the reference must have depends on what is being posted: a return needs a
            // bill and a bill needs an order.
            var wantedKind = req.Kind == PurchaseKind.Return ? PurchaseKind.Bill : PurchaseKind.Order;
            if (req.Kind == PurchaseKind.Order || reference.Kind != wantedKind)
                throw new PostingException(req.Kind == PurchaseKind.Return
                    ? "A return can only refer to a purchase." : "A purchase can only refer to a purchase order.");
            if (req.Kind == PurchaseKind.Return)
            {
                var referenceId = reference.Id;
                var earlierReturns = await _db.PurchaseDocuments.Include(d => d.Lines)
                    .Where(d => d.ReferenceDocumentId == referenceId && d.Kind == PurchaseKind.Return
                        && d.Status != DocumentStatus.Cancelled && d.Id != req.ClientDocumentId)
                    .ToListAsync(ct);
                // Fills the remaining returnable quantity per item: bought plus free on the
                // referenced bill, minus earlier returns that are not cancelled. Example: 10
                // bought and 2 free with 5 already returned leave 7. An item that is not on the
                // bill gets 0, so any return of it fails.
                foreach (var grp in reference.Lines.GroupBy(l => l.ItemId))
                    returnable[grp.Key] = grp.Sum(l => l.Qty + l.FreeQty) -
                        earlierReturns.SelectMany(d => d.Lines).Where(l => l.ItemId == grp.Key).Sum(l => l.Qty + l.FreeQty);
            }
        }

        // ---- build the document -------------------------------------------
        var doc = new PurchaseDocument
        {
            Id = req.ClientDocumentId,
            CompanyId = companyId,
            BranchId = branchId,
            Kind = req.Kind,
            Status = DocumentStatus.Posted,
            Date = date,
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            SupplierGstin = supplier.Gstin,
            SupplierInvoiceNo = invNo.Length > 0 ? invNo : null,
            SupplierInvoiceDate = req.SupplierInvoiceDate,
            DueDate = req.DueDate ?? (req.Kind == PurchaseKind.Bill
                ? (req.SupplierInvoiceDate ?? date).AddDays(supplier.CreditDays > 0 ? supplier.CreditDays : 15) : null),
            IsInterState = inter,
            RatesIncludeTax = req.RatesIncludeTax,
            IsTaxInvoice = req.IsTaxInvoice,
            EwayBillNo = string.IsNullOrWhiteSpace(req.EwayBillNo) ? null : req.EwayBillNo.Trim(),
            ReferenceDocumentId = reference?.Id,
            FreightAmount = GstCalculator.R2(req.FreightAmount),
            FreightGstPercent = req.IsTaxInvoice ? req.FreightGstPercent : 0m,
            LoadingAmount = GstCalculator.R2(req.LoadingAmount),
            SpecialDiscount = GstCalculator.R2(req.SpecialDiscount),
            SupplierStatedTax = req.SupplierStatedTax,
            UpdateItemPrices = req.Kind == PurchaseKind.Bill && req.UpdateItemPrices,
            PaymentReference = string.IsNullOrWhiteSpace(req.PaymentReference) ? null : req.PaymentReference.Trim(),
            Remarks = string.IsNullOrWhiteSpace(req.Remarks) ? null : req.Remarks.Trim(),
            CreatedBy = userId,
        };

        // ---- lines ----------------------------------------------------------
        foreach (var l in lines)
        {
            // The items were loaded in one query before the loop, so a missing id means the item
            // has gone from the catalogue since the entry was made.
            if (!items.TryGetValue(l.ItemId, out var item)) throw new PostingException("An item on the bill no longer exists.");

            // Only returns need an existing batch here, because a bill's batches are created or
            // reused later in AssignLotsAndBatchesAsync.
            if (l.BatchId is { } bid && req.Kind == PurchaseKind.Return)
            {
                // Returns take stock OUT of the given lot.
                if (!await _db.Batches.AnyAsync(b => b.Id == bid && b.ItemId == item.Id, ct))
                    throw new PostingException($"{item.Name}: the selected batch does not belong to this item.");
            }

            // A non-tax invoice carries no GST whatever the row says. A rate that is given must
            // match one of the configured GST percentages.
            var gstPct = req.IsTaxInvoice ? l.GstPercent : 0m;
            if (gstPct != 0 && !taxRates.Any(t => t.GstPercent == gstPct))
                throw new PostingException($"{item.Name}: GST {gstPct:0.##}% is not a valid rate.");
            // Cess comes from the item's own tax rate, not from the row, and only on a tax
            // invoice.
            var cess = req.IsTaxInvoice && taxById.TryGetValue(item.TaxRateId, out var taxRate)
                ? taxRate.CessPercent : 0m;
            var calc = CalcLine(l, gstPct, cess, req.RatesIncludeTax, inter);

            if (req.Kind == PurchaseKind.Bill)
            {
                // The MRP ceiling and the expiry requirement apply only to bills, since only bills
                // set sale rates and create batches.
                if (l.Mrp > 0 && l.SalePrice > l.Mrp)
                    throw new PostingException($"{item.Name}: sales rate ₹{l.SalePrice:0.00} is above MRP ₹{l.Mrp:0.00}.");
                if (l.Mrp > 0 && l.WholesalePrice > l.Mrp)
                    throw new PostingException($"{item.Name}: wholesale rate ₹{l.WholesalePrice:0.00} is above MRP ₹{l.Mrp:0.00}.");
                if (item.TrackExpiry && l.ExpiryDate is null)
                    throw new PostingException($"{item.Name}: enter the expiry date.");
            }

            // The cap applies only to a return made against a referenced bill. A return without a
            // reference is limited later by stock on hand.
            if (req.Kind == PurchaseKind.Return && reference is not null)
            {
                var max = returnable.GetValueOrDefault(item.Id);
                // Free units count toward the cap because the reference total includes them.
                if (calc.Qty + l.FreeQty > max)
                    throw new PostingException($"{item.Name}: only {max:0.###} can be returned against {reference.Number}.");
                // Lowers the remaining allowance, so that several rows of the same item share one
                // cap.
                returnable[item.Id] = max - calc.Qty - l.FreeQty;
            }

            // Line numbers follow the order of the filtered rows, starting at 1.
            doc.Lines.Add(new PurchaseLine
            {
                DocumentId = doc.Id,
                LineNo = doc.Lines.Count + 1,
                ItemId = item.Id,
                BatchId = l.BatchId,
                ItemCode = item.Code,
                ItemName = item.Name,
                HsnCode = item.HsnCode,
                Packs = l.Packs,
                PerPack = l.PerPack <= 0 ? 1m : l.PerPack,
                Qty = calc.Qty,
                FreeQty = l.FreeQty,
                PackRate = l.PackRate,
                Rate = calc.Rate,
                DiscountPercent = l.DiscountPercent,
                DiscountAmount = calc.Discount - GstCalculator.R2(l.SpecialDiscount) < 0 ? 0 : calc.Discount - GstCalculator.R2(l.SpecialDiscount),
                SpecialDiscount = GstCalculator.R2(l.SpecialDiscount),
                TaxableAmount = calc.Taxable,
                GstPercent = gstPct,
                CgstAmount = calc.Cgst, SgstAmount = calc.Sgst, IgstAmount = calc.Igst, CessAmount = calc.Cess,
                NetAmount = calc.Net,
                LandingCost = calc.LandingCost,
                Mrp = l.Mrp > 0 ? l.Mrp : item.Mrp,
                SalePrice = l.SalePrice,
                SaleMarginPercent = l.SaleMarginPercent,
                WholesalePrice = l.WholesalePrice,
                WholesaleMarginPercent = l.WholesaleMarginPercent,
                BatchNo = Clean(l.BatchNo),
                LotBarcode = Clean(l.LotBarcode),
                MfgDate = l.MfgDate,
                ExpiryDate = l.ExpiryDate,
            });
        }

        // ---- landing cost: allocate freight / loading across the lines ----
        ApplyLandingCost(doc, ClaimsInputCredit(supplier, req.IsTaxInvoice));

        (doc.GrossAmount, doc.DiscountAmount) =
            (doc.Lines.Sum(x => GstCalculator.R2(x.Packs * x.PackRate)),
             doc.Lines.Sum(x => x.DiscountAmount + x.SpecialDiscount));
        // Document totals are plain sums of the line figures. Freight GST is added to the GST
        // totals just below, so these fields end up covering lines and freight together.
        doc.TaxableAmount = doc.Lines.Sum(x => x.TaxableAmount);
        doc.CgstAmount = doc.Lines.Sum(x => x.CgstAmount);
        doc.SgstAmount = doc.Lines.Sum(x => x.SgstAmount);
        doc.IgstAmount = doc.Lines.Sum(x => x.IgstAmount);
        doc.CessAmount = doc.Lines.Sum(x => x.CessAmount);

        // Freight GST is computed on freight alone. Loading is never taxed here.
        var (freightGst, fc, fs, fi) = FreightTax(doc.FreightAmount, doc.FreightGstPercent, inter);
        doc.FreightGstAmount = freightGst;
        doc.CgstAmount += fc; doc.SgstAmount += fs; doc.IgstAmount += fi;

        // The unrounded bill total is the line nets plus freight, freight GST and loading. The
        // document-level special discount is not in it.
        var raw = doc.Lines.Sum(x => x.NetAmount) + doc.FreightAmount + freightGst + doc.LoadingAmount;
        // RoundOff is the signed adjustment, positive when the total was rounded up. Example: if
        // 1234.56 rounds to 1235, RoundOff is 0.44. PostVouchersAsync books it on the debit or
        // credit side according to its sign.
        doc.NetAmount = GstCalculator.Round(raw, RoundingMode.NearestRupee);
        doc.RoundOff = doc.NetAmount - raw;

        // The special discount is taken after rounding, so the amount owed to the supplier can end
        // in paise.
        var payable = doc.NetAmount - doc.SpecialDiscount;
        if (payable < 0) throw new PostingException("Special discount is more than the bill amount.");

        if (req.Kind != PurchaseKind.Order)
        {
            // The paid amount is checked against payable, not against NetAmount. An order keeps a
            // PaidAmount of zero because this whole block is skipped.
            if (req.PaidAmount > payable)
                throw new PostingException(
                    $"{(req.Kind == PurchaseKind.Return ? "Refund received" : "Paid amount")} ₹{req.PaidAmount:0.00} is more than the bill amount ₹{payable:0.00}.");
            doc.PaidAmount = GstCalculator.R2(req.PaidAmount);
            if (doc.PaidAmount > 0)
            {
                // With no ledger chosen, the payment falls back to the system Cash ledger. This
                // also throws if that ledger is not set up.
                var acc = req.PaidFromAccountId ?? await SystemAccountAsync(companyId, SystemAccount.Cash, ct);
                var ledger = await _db.Accounts.FirstOrDefaultAsync(x => x.Id == acc, ct);
                // Payment must come from a ledger flagged as bank or cash, so the payment voucher
                // only ever moves money between the supplier and a money account.
                if (ledger is null || !ledger.IsBankOrCash)
                    throw new PostingException("Choose a cash or bank ledger for the payment.");
                doc.PaidFromAccountId = acc;
            }
        }

        // The number sequence is chosen by kind, document date and the company's financial-year
        // start month. keepNumber bypasses it on an edit.
        doc.Number = keepNumber ?? await _numbers.NextAsync(companyId, branchId,
            req.Kind switch
            {
                PurchaseKind.Return => DocumentType.PurchaseReturn,
                PurchaseKind.Order => DocumentType.PurchaseOrder,
                _ => DocumentType.Purchase,
            }, date, company.FinancialYearStartMonth, ct);

        // An order is added here and saved with no other effect, because the next step returns
        // before any stock, voucher or bill is posted.
        _db.PurchaseDocuments.Add(doc);

        // ---- what effect does it have on the world? -----------------------
        if (req.Kind == PurchaseKind.Order) return doc; // orders touch nothing else

        // Lots and batches must be assigned before PostStock, which copies each line's BatchId
        // into the stock movement. Item rates are updated after ApplyLandingCost has set the
        // landing cost they copy.
        if (req.Kind == PurchaseKind.Bill)
        {
            await AssignLotsAndBatchesAsync(doc, items, companyId, ct);
            // UpdateItemPrices is already false for anything that is not a bill.
            if (doc.UpdateItemPrices) UpdateItemRates(doc, items, taxRates);
        }
        else
        {
            // A return checks stock on hand before anything is posted, so a failed check leaves no
            // partial movements behind.
            await CheckReturnStockAsync(doc, items, companyId, branchId, ct);
        }

        // Stock goes out on the normal date before the vouchers are built.
        PostStock(doc, reverse: false);
        // Vouchers must be added before PostOpenBillAsync, which looks up the debit note in the
        // change tracker's local set.
        await PostVouchersAsync(doc, supplier, payable, ct);
        // Open bills come last because a return's settlement needs the id of the debit note
        // voucher.
        await PostOpenBillAsync(doc, supplier, payable, reference, ct);
        return doc;
    }

    // ── input tax credit ─────────────────────────────────────────
    // GST only enters the business's own GST accounts when the supplier is registered
    // with a GSTIN and the bill is a tax invoice. Otherwise there is no input credit to
    // claim: the buyer bears the full cost, so it is rolled into the landing cost.

    /// <summary>True when the business can claim input tax credit on this purchase.</summary>
    public static bool ClaimsInputCredit(Party supplier, bool isTaxInvoice)
        => isTaxInvoice && !string.IsNullOrWhiteSpace(supplier.Gstin);

    /// <summary>
    /// Allocates freight and loading across the lines in proportion to value and folds
    /// them into each line's landing cost. When there is no input credit, the line's GST
    /// and the freight's GST are folded in too.
    /// </summary>
    public static void ApplyLandingCost(PurchaseDocument doc, bool inputCredit)
    {
        // Loading is always folded into landing cost. Freight GST is folded in only when there is
        // no input credit, since otherwise it is claimed back.
        var freight = doc.FreightAmount + doc.LoadingAmount;
        if (!inputCredit) freight += GstCalculator.R2(doc.FreightAmount * doc.FreightGstPercent / 100m);
        // Freight is shared in proportion to each line's taxable value.
        var basis = doc.Lines.Sum(l => l.TaxableAmount);
        foreach (var l in doc.Lines)
        {
            // When every line has a taxable value of zero, the freight is split equally across the
            // lines instead. Example: freight 100 over lines taxable at 300 and 100 gives shares
            // of 75 and 25.
            var share = freight == 0 ? 0
                      : basis > 0 ? freight * l.TaxableAmount / basis
                      : freight / doc.Lines.Count;
            // Without input credit the line's own GST and cess become part of the cost. Example:
            // taxable 300, a share of 75 and GST 36 give a cost of 411.
            var cost = l.TaxableAmount + share
                     + (inputCredit ? 0 : l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount);
            // Free units share the cost, so a cost of 411 over 10 bought units gives 41.1 per
            // unit. A line with no units gets 0.
            var units = l.Qty + l.FreeQty;
            l.LandingCost = units > 0 ? Math.Round(cost / units, 4, MidpointRounding.AwayFromZero) : 0;
        }
    }

    // ── helpers ──────────────────────────────────────────────────

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Gives every line a lot barcode and every batch- or expiry-tracked line a batch.
    ///
    /// Rules:
    ///  - A line with no lot barcode gets the next one in the day's sequence.
    ///  - A barcode may appear only once on a bill.
    ///  - An existing barcode is only reused when its batch belongs to the same item and
    ///    came from a cancelled purchase; the batch then takes this bill's rates.
    ///  - Otherwise a new batch is created.
    /// </summary>
    private async Task AssignLotsAndBatchesAsync(PurchaseDocument doc, Dictionary<Guid, Item> items, Guid companyId, CancellationToken ct)
    {
        // Continue the day's sequence from the highest number already on lines or batches.
        var prefix = doc.Date.ToString("yyMMdd");
        // The existing codes for the day are gathered from both purchase lines and batches, so the
        // sequence stays unique across both.
        var onLines = await _db.PurchaseLines
            .Where(l => l.LotBarcode != null && l.LotBarcode.StartsWith(prefix))
            .Select(l => l.LotBarcode!).ToListAsync(ct);
        var onBatches = await _db.Batches
            .Where(x => x.LotBarcode != null && x.LotBarcode.StartsWith(prefix))
            .Select(x => x.LotBarcode!).ToListAsync(ct);
        // A code only counts when it is exactly 10 characters long: the six-digit date prefix
        // followed by four digits. Any other code counts as 0. The next number is the highest
        // found plus 1, or 1 on a day with none.
        var n = onLines.Concat(onBatches)
            .Select(b => b.Length == 10 && int.TryParse(b[6..], out var v) ? v : 0).DefaultIfEmpty(0).Max() + 1;

        foreach (var l in doc.Lines)
        {
            // Every line gets a lot barcode, even when its item does not track batches or expiry.
            var typed = l.LotBarcode != null;
            if (l.LotBarcode == null) l.LotBarcode = prefix + (n++).ToString("0000");
            // Items that track neither batches nor expiry get no batch, so their BatchId stays
            // whatever the request gave; their lot barcode still appears once, and a typed one is not
            // one in use (a generated one follows the day's highest and is new).
            if (!items[l.ItemId].TrackBatches && !items[l.ItemId].TrackExpiry)
            {
                if (doc.Lines.Count(x => x.LotBarcode == l.LotBarcode) > 1)
                    throw new PostingException("Lot barcode " + l.LotBarcode + " is used twice on this bill.");
                if (typed && (await _db.Batches.AnyAsync(x => x.LotBarcode == l.LotBarcode, ct)
                    || await _db.PurchaseLines.AnyAsync(x => x.LotBarcode == l.LotBarcode && _db.PurchaseDocuments
                        .Any(d => d.Id == x.DocumentId && d.Kind == PurchaseKind.Bill && d.Status != DocumentStatus.Cancelled), ct)))
                    throw new PostingException("Lot barcode " + l.LotBarcode + " is already used. Leave it blank to generate a new one.");
                continue;
            }

            // Batches added or re-pointed earlier in this same loop carry this document's id, so
            // finding one here means the same barcode appeared twice on the bill.
            if (_db.Batches.Local.Any(x => x.LotBarcode == l.LotBarcode && x.SourceDocumentId == doc.Id))
                throw new PostingException("Lot barcode " + l.LotBarcode + " is used twice on this bill.");

            // This queries the database, so it does not see batches added in this call. Those are
            // covered by the local check above.
            var b = await _db.Batches.FirstOrDefaultAsync(x => x.LotBarcode == l.LotBarcode, ct);
            if (b != null)
            {
                // A barcode already in use may be reused only when its batch is for the same item
                // and came from a purchase that is now cancelled.
                var reusable = b.SourceDocumentId is { } src && b.ItemId == l.ItemId
                    && await _db.PurchaseDocuments.AnyAsync(d => d.Id == src && d.Status == DocumentStatus.Cancelled, ct);
                if (!reusable)
                    throw new PostingException("Lot barcode " + l.LotBarcode + " is already used. Leave it blank to generate a new one.");
                // The reused batch is overwritten with this bill's batch number, prices, landing
                // cost, dates and supplier. With no batch number given, the lot barcode is used as
                // the batch number.
                b.BatchNo = l.BatchNo ?? l.LotBarcode;
                b.Mrp = l.Mrp;
                b.SalePrice = l.SalePrice;
                b.WholesalePrice = l.WholesalePrice;
                b.LandingCost = l.LandingCost;
                b.MfgDate = l.MfgDate;
                b.ExpiryDate = l.ExpiryDate;
                b.SupplierId = doc.SupplierId;
                b.SourceDocumentId = doc.Id;
                l.BatchId = b.Id;
            }
            else
            {
                // A new batch takes all its rates and dates from the line and records this bill as
                // its source.
                var nb = new Batch
                {
                    CompanyId = companyId, ItemId = l.ItemId,
                    BatchNo = l.BatchNo ?? l.LotBarcode, LotBarcode = l.LotBarcode,
                    Mrp = l.Mrp, SalePrice = l.SalePrice, WholesalePrice = l.WholesalePrice,
                    LandingCost = l.LandingCost, MfgDate = l.MfgDate, ExpiryDate = l.ExpiryDate,
                    SupplierId = doc.SupplierId, SourceDocumentId = doc.Id,
                };
                _db.Batches.Add(nb);
                l.BatchId = nb.Id; // link to the row so PostStock can attribute it
            }
        }
    }

    /// <summary>
    /// Copies the bill's rates onto the item master: the per-unit purchase rate, the landing cost,
    /// and the MRP, sale and wholesale prices when they are positive. On a tax invoice, when the
    /// item's current tax rate is missing or has a different GST percentage, the item moves to the
    /// first non-exempt rate with the line's GST percentage, if one exists. Lines are processed in
    /// order, so when an item appears twice the last line wins.
    /// </summary>
    private static void UpdateItemRates(PurchaseDocument doc, Dictionary<Guid, Item> items, List<TaxRate> taxRates)
    {
        foreach (var l in doc.Lines)
        {
            var item = items[l.ItemId];
            item.PurchasePrice = l.Rate;
            item.LandingCost = l.LandingCost;
            if (l.Mrp > 0) item.Mrp = l.Mrp;
            if (l.SalePrice > 0) item.SalePrice = l.SalePrice;
            if (l.WholesalePrice > 0) item.WholesalePrice = l.WholesalePrice;
            if (l.SaleMarginPercent != 0) item.MarginPercent = l.SaleMarginPercent;
            // Keep the item's tax rate in step with what the supplier actually billed.
            if (doc.IsTaxInvoice && taxRates.FirstOrDefault(t => t.Id == item.TaxRateId) is not { } cur
                || doc.IsTaxInvoice && taxRates.FirstOrDefault(t => t.Id == item.TaxRateId)!.GstPercent != l.GstPercent)
                if (taxRates.FirstOrDefault(t => t.GstPercent == l.GstPercent && !t.IsExempt) is { } match)
                    item.TaxRateId = match.Id;
            // The HSN code is only filled in when the item has none, and an existing default
            // supplier is never replaced.
            if (!string.IsNullOrEmpty(l.HsnCode) && string.IsNullOrEmpty(item.HsnCode)) item.HsnCode = l.HsnCode;
            item.DefaultSupplierId ??= doc.SupplierId;
        }
    }

    /// <summary>
    /// Rejects a return that would take a lot below zero. The check is per item and batch, with all
    /// rows of the same pair added together.
    /// </summary>
    private async Task CheckReturnStockAsync(PurchaseDocument doc, Dictionary<Guid, Item> items,
        Guid companyId, Guid branchId, CancellationToken ct)
    {
        // The check is skipped only when the company does not block negative stock and the item
        // itself allows it. If either refuses negative stock, the check runs.
        var block = await _settings.GetBoolAsync(companyId, "stock.blockNegative", branchId);
        foreach (var grp in doc.Lines.GroupBy(l => (l.ItemId, l.BatchId)))
        {
            var item = items[grp.Key.ItemId];
            if (!block && item.AllowNegativeStock) continue;
            var onHand = await _stock.OnHandAsync(companyId, branchId, item.Id, grp.Key.BatchId, ct);
            var need = grp.Sum(l => l.Qty + l.FreeQty);
            if (onHand < need)
                throw new PostingException($"{item.Name}: only {onHand:0.###} in stock, cannot return {need:0.###}.");
        }
    }

    /// <summary>
    /// One movement per line. A bill moves stock in and a return moves it out, and reverse flips
    /// the direction for a cancellation. The movement type always follows the document kind, so a
    /// reversal keeps the original type.
    /// </summary>
    private void PostStock(PurchaseDocument doc, bool reverse)
    {
        var inward = doc.Kind == PurchaseKind.Bill;
        if (reverse) inward = !inward;
        foreach (var l in doc.Lines)
        {
            // Free units move with the paid ones and are valued at the same landing cost.
            var qty = l.Qty + l.FreeQty;
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = doc.CompanyId,
                BranchId = doc.BranchId,
                ItemId = l.ItemId,
                BatchId = l.BatchId,
                Type = doc.Kind == PurchaseKind.Bill ? MovementType.PurchaseInvoice : MovementType.PurchaseReturn,
                Date = reverse ? DateOnly.FromDateTime(DateTime.Now) : doc.Date,
                DocumentId = doc.Id,
                DocumentLineId = l.Id,
                DocumentNumber = reverse ? doc.Number + " (cancelled)" : doc.Number,
                InQty = inward ? qty : 0,
                OutQty = inward ? 0 : qty,
                UnitCost = l.LandingCost,
                Value = GstCalculator.R2(qty * l.LandingCost),
            });
        }
    }

    /// <summary>
    /// The accounting: a purchase voucher (a debit note for a return) debits the purchase,
    /// freight and input GST ledgers and credits the supplier; a return posts the same
    /// entries with the sides swapped.
    ///
    /// Input GST is claimed only against a GSTIN. Otherwise the GST amounts are folded into the
    /// purchase and freight so the entries still balance to the rupee.
    /// </summary>
    private async Task PostVouchersAsync(PurchaseDocument doc, Party supplier, decimal payable, CancellationToken ct)
    {
        // A return uses the same entries as a purchase with the sides swapped. Add and Cr below
        // handle that swap, so the entry list itself is shared.
        var ret = doc.Kind == PurchaseKind.Return;

        var v = new Voucher
        {
            CompanyId = doc.CompanyId, BranchId = doc.BranchId, Status = DocumentStatus.Posted,
            Type = ret ? VoucherType.DebitNote : VoucherType.Purchase,
            Number = doc.Number, Date = doc.Date, SourceDocumentId = doc.Id,
            Narration = ret
                ? $"Purchase return {doc.Number} to {supplier.Name}"
                : $"Purchase {doc.Number} from {supplier.Name}" + (doc.SupplierInvoiceNo is null ? "" : " bill " + doc.SupplierInvoiceNo),
        };

        // Every ledger used below must be set up before anything is posted.
        foreach (var sys in new[]
                 {
                     SystemAccount.Purchase, SystemAccount.PurchaseReturn, SystemAccount.InputCgst,
                     SystemAccount.InputSgst, SystemAccount.InputIgst, SystemAccount.InputCess,
                     SystemAccount.FreightInward, SystemAccount.RoundOff,
                     SystemAccount.DiscountReceived, SystemAccount.Cash,
                 })
            await SystemAccountAsync(doc.CompanyId, sys, ct);

        // Every account used has been resolved in the loop above, so the Guid.Empty fallback only
        // applies to accounts outside that list.
        Guid Acc(SystemAccount a) => _accounts.TryGetValue(a, out var id) ? id : Guid.Empty;

        // Add puts the amount on the debit side for a purchase and on the credit side for a
        // return. Zero amounts are skipped, so no empty entries appear.
        void Add(Guid acc, decimal amt, string? n = null)
        {
            if (amt == 0) return;
            v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = acc,
                Debit = ret ? 0 : amt, Credit = ret ? amt : 0, Narration = n });
        }
        // Cr is the mirror of Add: the credit side for a purchase and the debit side for a return.
        void Cr(Guid acc, decimal amt, string? n = null)
        {
            if (amt == 0) return;
            v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = acc,
                Debit = ret ? amt : 0, Credit = ret ? 0 : amt, Narration = n });
        }

        var purchase = Acc(ret ? SystemAccount.PurchaseReturn : SystemAccount.Purchase);

        // With input credit, GST goes to the input tax ledgers and only taxable value is charged
        // to purchase.
        if (ClaimsInputCredit(supplier, doc.IsTaxInvoice))
        {
            // Registered supplier: GST sits in its own accounts, ready for the GST return.
            Add(purchase, doc.TaxableAmount);
            Add(Acc(SystemAccount.FreightInward), doc.FreightAmount + doc.LoadingAmount, "Freight / loading");
            Add(Acc(SystemAccount.InputCgst), doc.CgstAmount);
            Add(Acc(SystemAccount.InputSgst), doc.SgstAmount);
            Add(Acc(SystemAccount.InputIgst), doc.IgstAmount);
            Add(Acc(SystemAccount.InputCess), doc.CessAmount);
        }
        else
        {
            // No input credit: the lines' GST goes into the purchase and the freight's GST
            // into freight.
            var lineGst = doc.Lines.Sum(l => l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount);
            // Without input credit, all line GST and cess go to the purchase ledger and the
            // freight GST goes to freight inward. The debits therefore still add up to the
            // unrounded total.
            Add(purchase, doc.TaxableAmount + lineGst);
            Add(Acc(SystemAccount.FreightInward), doc.FreightAmount + doc.FreightGstAmount + doc.LoadingAmount, "Freight / loading");
        }

        // Balance check: the debits come to raw plus a positive round-off, which is NetAmount, and
        // the credits come to the special discount plus payable, which is also NetAmount. A
        // negative round-off is credited instead, and then both sides equal raw.
        if (doc.RoundOff > 0) Add(Acc(SystemAccount.RoundOff), doc.RoundOff, "Round off");
        else Cr(Acc(SystemAccount.RoundOff), -doc.RoundOff, "Round off");
        Cr(Acc(SystemAccount.DiscountReceived), doc.SpecialDiscount, "Special discount");
        // The supplier is credited with payable, the amount after the special discount, and that
        // same amount drives the open bill.
        Cr(supplier.LedgerId, payable, doc.SupplierInvoiceNo is null ? null : "Bill " + doc.SupplierInvoiceNo);

        // Balance throws before the voucher is added. Because nothing has been saved yet, the
        // transaction rolls back and the whole post fails.
        Balance(v);
        _db.Vouchers.Add(v);

        // Money changed hands at the counter → a payment/receipt voucher in the same step,
        // so the cash book, bank book and supplier statement are right away.
        if (doc.PaidAmount > 0)
        {
            // The payment voucher shares the document's number and date. A purchase gets a Payment
            // voucher and a return gets a Receipt voucher.
            var pv = new Voucher
            {
                CompanyId = doc.CompanyId, BranchId = doc.BranchId, Status = DocumentStatus.Posted,
                Type = ret ? VoucherType.Receipt : VoucherType.Payment,
                Number = doc.Number, Date = doc.Date, SourceDocumentId = doc.Id,
                Narration = ret ? "Refund received for " + doc.Number : "Paid against " + doc.Number,
            };
            // PaidFromAccountId was checked in BuildAndPostAsync to be a cash or bank ledger.
            var acc = doc.PaidFromAccountId ?? Acc(SystemAccount.Cash);
            // Purchase: the supplier is debited and the money account credited. Return: the other
            // way round. The instrument reference sits on the money account's entry.
            pv.Entries.Add(new VoucherEntry { VoucherId = pv.Id, AccountId = supplier.LedgerId,
                Debit = ret ? 0 : doc.PaidAmount, Credit = ret ? doc.PaidAmount : 0, Narration = doc.Number });
            pv.Entries.Add(new VoucherEntry { VoucherId = pv.Id, AccountId = acc,
                Debit = ret ? doc.PaidAmount : 0, Credit = ret ? 0 : doc.PaidAmount, Narration = doc.Number,
                PaymentMode = ret ? "Receipt" : "Payment", InstrumentNo = doc.PaymentReference });
            Balance(pv);
            _db.Vouchers.Add(pv);
        }
    }

    private static void Balance(Voucher v)
    {
        var dr = v.Entries.Sum(e => e.Debit);
        var cr = v.Entries.Sum(e => e.Credit);
        // Reaching this means the posting arithmetic itself has gone wrong, not the user's input.
        if (dr != cr) throw new PostingException($"Internal error: voucher not balanced (Dr {dr:0.00} ≠ Cr {cr:0.00}).");
    }

    /// <summary>
    /// Keeps the supplier's bill-by-bill view in step with what actually happened to the bill.
    /// An unpaid purchase becomes an open payable bill. A return first settles what is still
    /// open on the referenced bill; any remainder stays open as a balance of its own.
    /// </summary>
    private async Task PostOpenBillAsync(PurchaseDocument doc, Party supplier, decimal payable,
        PurchaseDocument? reference, CancellationToken ct)
    {
        // Only the unpaid part is tracked. A document paid or refunded in full leaves no open
        // bill.
        var balance = payable - doc.PaidAmount;
        if (balance <= 0) return;
        // An unpaid purchase becomes a payable bill under the supplier's invoice number and date,
        // falling back to our number and date.
        if (doc.Kind == PurchaseKind.Bill)
        {
            _db.OpenBills.Add(new OpenBill
            {
                CompanyId = doc.CompanyId, BranchId = doc.BranchId, PartyId = supplier.Id,
                DocumentId = doc.Id,
                BillNo = doc.SupplierInvoiceNo ?? doc.Number,
                BillDate = doc.SupplierInvoiceDate ?? doc.Date,
                DueDate = doc.DueDate, IsReceivable = false, Amount = balance,
            });
            return;
        }

        // Returns reduce the supplier's payable.
        var voucherId = _db.Vouchers.Local.First(v =>
            v.SourceDocumentId == doc.Id && v.Type == VoucherType.DebitNote).Id;

        // Part-settle the referenced bill rather than leave it intact and show a ghost
        // balance as well.
        if (reference is not null)
        {
            // Looks for the referenced bill's payable entry and applies the return to what is
            // still outstanding on it.
            var src = await _db.OpenBills.FirstOrDefaultAsync(b => b.DocumentId == reference.Id && !b.IsReceivable, ct);
            if (src is not null)
            {
                // Example: a bill of 1000 with 400 settled has 600 outstanding. A return balance
                // of 800 applies 600 here and leaves 200 for a receivable below.
                var apply = Math.Min(src.Amount - src.Settled, balance);
                if (apply > 0)
                {
                    // The allocation records the debit note voucher, which lets CancelCoreAsync
                    // find it later and undo it.
                    src.Settled += apply;
                    _db.BillAllocations.Add(new BillAllocation
                    {
                        OpenBillId = src.Id, VoucherId = voucherId, Date = doc.Date, Amount = apply,
                    });
                    balance -= apply;
                }
            }
        }

        // Anything the returned stock was worth without a bill to offset becomes a credit
        // balance in the supplier's own right.
        if (balance > 0)
            _db.OpenBills.Add(new OpenBill
            {
                CompanyId = doc.CompanyId, BranchId = doc.BranchId, PartyId = supplier.Id,
                DocumentId = doc.Id, BillNo = doc.Number, BillDate = doc.Date,
                IsReceivable = true, Amount = balance,
            });
    }

    /// <summary>
    /// Reverses a document's effects and marks it cancelled. An order only gets the status change
    /// and the audit entry, since it posted nothing. Callers have already ruled out documents that
    /// are cancelled.
    /// </summary>
    private async Task CancelCoreAsync(PurchaseDocument doc, Guid userId, string reason, CancellationToken ct)
    {
        // Nothing downstream may still depend on the document being cancelled.
        if (doc.Kind == PurchaseKind.Order)
        {
            // An order cannot be cancelled while a purchase that is not cancelled refers to it.
            if (await _db.PurchaseDocuments.AnyAsync(d => d.ReferenceDocumentId == doc.Id
                && d.Kind == PurchaseKind.Bill && d.Status != DocumentStatus.Cancelled, ct))
                throw new PostingException("This order is already converted to a purchase. Cancel the purchase first.");
        }
        else
        {
            // A bill cannot be cancelled while returns that are not cancelled refer to it, because
            // their returnable caps and settlements rest on it.
            if (doc.Kind == PurchaseKind.Bill && await _db.PurchaseDocuments.AnyAsync(d =>
                d.ReferenceDocumentId == doc.Id && d.Kind == PurchaseKind.Return
                && d.Status != DocumentStatus.Cancelled, ct))
                throw new PostingException("Returns were entered against this purchase. Cancel those returns first.");

            // These are this document's own open bills: the payable for a bill, or the receivable
            // for a return.
            var bills = await _db.OpenBills.Where(b => b.DocumentId == doc.Id).ToListAsync(ct);
            var billIds = bills.Select(b => b.Id).ToList();
            var ownVoucherIds = await _db.Vouchers.Where(v => v.SourceDocumentId == doc.Id).Select(v => v.Id).ToListAsync(ct);
            // An allocation against one of those bills made by another document's voucher, such as
            // a later payment, blocks the cancel. The document's own vouchers are excluded from
            // this test.
            if (await _db.BillAllocations.Where(a => billIds.Contains(a.OpenBillId) && !ownVoucherIds.Contains(a.VoucherId))
                .ToListAsync(ct) is { Count: > 0 })
                throw new PostingException(doc.Kind == PurchaseKind.Bill
                    ? "Payments are already adjusted against this purchase. Remove the payment adjustment first."
                    : "This debit note is already adjusted in a payment. Remove that adjustment first.");
            // Whatever this document had worked off against other bills is given back.
            var allocs = await _db.BillAllocations.Where(a => ownVoucherIds.Contains(a.VoucherId)).ToListAsync(ct);
            // The document's own open bills are deleted outright. Whatever they had settled came
            // only from its own vouchers, as the check above guarantees.
            foreach (var b in bills) _db.OpenBills.Remove(b);
            // Allocations made by this document's vouchers, such as a return settling its
            // referenced bill, are undone. The amount is taken back off that bill's Settled total.
            foreach (var a in allocs)
            {
                var src = await _db.OpenBills.FirstOrDefaultAsync(b => b.Id == a.OpenBillId, ct);
                if (src is not null) src.Settled -= a.Amount;
                _db.BillAllocations.Remove(a);
            }
            // Stock reversal movements are dated today and keep the original document id.
            PostStock(doc, reverse: true);
            // Reverse every posted voucher of this document, skipping earlier reversals.
            foreach (var vc in await _db.Vouchers.Include(v => v.Entries)
                .Where(v => v.SourceDocumentId == doc.Id && v.Status == DocumentStatus.Posted).ToListAsync(ct))
            {
                // Reversal vouchers carry the same source document and Posted status, so this
                // narration test keeps them from being reversed again.
                if (vc.Narration?.StartsWith("Reversal") == true) continue;
                // Each reversal keeps the voucher's type and number, is dated today, and swaps
                // debit and credit on every entry. It therefore balances whenever the original
                // did.
                var rv = new Voucher
                {
                    CompanyId = vc.CompanyId, BranchId = vc.BranchId, Status = DocumentStatus.Posted,
                    Type = vc.Type, Number = vc.Number, Date = DateOnly.FromDateTime(DateTime.Now),
                    SourceDocumentId = doc.Id, Narration = "Reversal of " + vc.Narration + " — " + reason,
                };
                foreach (var e in vc.Entries)
                    rv.Entries.Add(new VoucherEntry
                    {
                        VoucherId = rv.Id, AccountId = e.AccountId, Debit = e.Credit, Credit = e.Debit,
                        Narration = "Reversal", PaymentMode = e.PaymentMode, InstrumentNo = e.InstrumentNo,
                    });
                _db.Vouchers.Add(rv);
            }
        }

        // The cancel reason is appended to any existing remarks rather than replacing them.
        doc.Status = DocumentStatus.Cancelled;
        doc.Remarks = string.IsNullOrEmpty(doc.Remarks) ? "Cancelled: " + reason : doc.Remarks + " | Cancelled: " + reason;
        // The action name is built from the kind, for example purchase.bill.cancel.
        _db.AuditLogs.Add(new AuditLog { CompanyId = doc.CompanyId, BranchId = doc.BranchId, UserId = userId,
            AtUtc = DateTime.UtcNow, Action = "purchase." + doc.Kind.ToString().ToLowerInvariant() + ".cancel",
            Entity = nameof(PurchaseDocument), EntityId = doc.Id });
    }

    /// <summary>
    /// Returns the ledger flagged as the given system account for the company. It throws a
    /// PostingException telling the user to set it up when none exists.
    /// </summary>
    private async Task<Guid> SystemAccountAsync(Guid companyId, SystemAccount sys, CancellationToken ct)
    {
        // A cached id is returned without querying the database, whatever companyId is passed.
        if (_accounts.TryGetValue(sys, out var id)) return id;
        // FirstOrDefault yields Guid.Empty when no row matches, which is what the next line checks
        // for.
        id = await _db.Accounts.Where(a => a.CompanyId == companyId && a.System == sys).Select(a => a.Id).FirstOrDefaultAsync(ct);
        if (id == Guid.Empty) throw new PostingException($"Default account '{sys}' is not set up (Settings → Default posting accounts).");
        // Stores the id in the cache and returns it in one step.
        return _accounts[sys] = id;
    }
}
