/*
 * Validates and posts a point-of-sale document in one database transaction, then returns it.
 * PostAsync loads every item, batch, tax rate and unit once, prices and checks each line, passes
 * the priced lines to GstCalculator, and settles the tenders against the computed net. It then
 * numbers the document and builds its lines and tenders. For a posted sale or return it calls
 * PostStock, PostVoucherAsync and PostLoyaltyAsync, which only add or change tracked entities on
 * the shared context. A single SaveChangesAsync and commit at the end persist all of it. Account
 * ids found through SystemAccountAsync are kept in _accounts for the life of the service instance.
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
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Infrastructure.Services;

/// <summary>Posts a bill as an atomic commercial unit — document + stock + voucher + (credit) bill + loyalty.</summary>
public sealed class SalesPostingService
{
    readonly BririVexDbContext _db;
    readonly DocumentNumberService _numbers;
    readonly SettingsService _settings;
    readonly StockService _stock;
    readonly NodeIdentity _node;
    /// <summary>
    /// Caches account ids keyed only by the SystemAccount value, filled by SystemAccountAsync, so
    /// each default account costs at most one query per service instance.
    /// </summary>
    readonly Dictionary<SystemAccount, Guid> _accounts = new();

    public SalesPostingService(BririVexDbContext db, DocumentNumberService numbers, SettingsService settings,
        StockService stock, NodeIdentity node)
    {
        _db = db; _numbers = numbers; _settings = settings; _stock = stock; _node = node;
    }

    /// <summary>
    /// Idempotent on the client-generated document Id — a POS that times out and retries without seeing
    /// the response gets the already-posted bill back, not a duplicate.
    /// </summary>
    public async Task<SalesDocument> PostAsync(Guid companyId, Guid branchId, Guid cashierId,
        SaleRequest req, bool canOverridePrice, CancellationToken ct = default)
    {
        var already = await _db.SalesDocuments.Include(d => d.Lines).Include(d => d.Tenders)
            .FirstOrDefaultAsync(d => d.Id == req.ClientDocumentId, ct);
        // This lookup runs before any validation, so a retried request returns the stored document
        // with its lines and tenders even if its content now differs or would now fail a check.
        if (already is not null) return already;
        if (req.Lines.Count == 0) throw new PostingException("Add at least one item.");
        if (req.Lines.Any(l => l.Qty <= 0)) throw new PostingException("Quantity must be greater than zero.");

        // FirstAsync throws if the company or branch id is unknown; that exception is not a
        // PostingException.
        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var branch = await _db.Branches.FirstAsync(b => b.Id == branchId, ct);
        // Without a date on the request, the server's local date is used, and that date is what
        // the lock check and numbering see.
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        if (company.BooksLockedUpTo is { } locked && date <= locked)
            throw new PostingException($"Books are locked up to {locked:dd-MM-yyyy}.");

        Party? customer = null;
        // A customer id that matches no party falls through to the mobile lookup. The mobile
        // lookup skips suppliers, so it may match a customer or any other non-supplier type.
        if (req.CustomerId is { } cid) customer = await _db.Parties.FirstOrDefaultAsync(p => p.Id == cid, ct);
        if (customer is null && !string.IsNullOrWhiteSpace(req.CustomerMobile))
            customer = await _db.Parties.FirstOrDefaultAsync(
                p => p.Mobile == req.CustomerMobile && p.Type != PartyType.Supplier, ct);

        // Interstate ⇒ IGST; intra-state ⇒ CGST + SGST.
        var supplierState = branch.Address.StateCode ?? company.Address.StateCode ?? "";
        // Place of supply falls back from the request to the customer's state and then to the
        // supplier's own state. A walk-in sale with neither is therefore always treated as
        // intra-state.
        var placeOfSupply = req.PlaceOfSupply ?? customer?.Address.StateCode ?? supplierState;
        var isInterState = GstCalculator.IsInterState(supplierState, placeOfSupply);

        // Load the items / batches / taxes once.
        var itemIds = req.Lines.Select(l => l.ItemId).Distinct().ToList();
        var items = await _db.Items.Where(i => itemIds.Contains(i.Id)).Include(i => i.PriceTiers)
            .ToDictionaryAsync(i => i.Id, ct);
        // Batch ids are not de-duplicated here as item ids are; Contains still returns each batch
        // once, so the dictionary build does not see duplicate keys.
        var batchIds = req.Lines.Where(l => l.BatchId is not null).Select(l => l.BatchId!.Value).ToList();
        var batches = await _db.Batches.Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        var taxIds = items.Values.Select(i => i.TaxRateId).Distinct().ToList();
        var taxes = await _db.TaxRates.Where(t => taxIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        var unitIds = items.Values.Select(i => i.UnitId).Distinct().ToList();
        var units = await _db.Units.Where(u => unitIds.Contains(u.Id)).ToDictionaryAsync(u => u.Id, u => u.Code, ct);

        var blockAboveMrp = await _settings.GetBoolAsync(companyId, "sales.blockAboveMrp", branchId);
        var blockNegative = await _settings.GetBoolAsync(companyId, "stock.blockNegative", branchId);

        var billOnly = req.TaxType == InvoiceTaxType.Bill;

        // Price every line.
        var lineInputs = new List<LineInput>();
        // Kept index-aligned with lineInputs so that, after calculation, bill.Lines[i] can be
        // paired with the request line, item and batch at position i.
        var materialized = new List<(SaleLineRequest req, Item item, Batch? batch, decimal price, decimal mrp,
            decimal taxPct, decimal cessPct, bool priceChanged, decimal landing)>();

        foreach (var line in req.Lines)
        {
            if (!items.TryGetValue(line.ItemId, out var item))
                throw new PostingException("An item on the bill no longer exists.");
            var batch = line.BatchId is { } bid && batches.TryGetValue(bid, out var b) ? b : null;

            // A batch value is used only when it is positive; otherwise the item master value
            // applies. The same rule picks prices and landing cost below.
            var mrp = batch is { Mrp: > 0 } ? batch.Mrp : item.Mrp;
            var basePrice = req.PricingMode switch
            {
                PricingMode.Wholesale => batch is { WholesalePrice: > 0 } ? batch.WholesalePrice
                    : item.WholesalePrice > 0 ? item.WholesalePrice : item.SalePrice,
                _ => batch is { SalePrice: > 0 } ? batch.SalePrice : item.SalePrice,
            };
            // The base price is then passed through StockService.TierPrice with the pricing mode
            // and quantity, and the result is what an edited price is compared against.
            basePrice = StockService.TierPrice(item, req.PricingMode, line.Qty, basePrice);

            var price = basePrice;
            bool changed = false;
            // Sending the same price as the base counts as no edit and needs no permission.
            if (line.Price is { } edited && edited != basePrice)
            {
                // When the base price is zero, any entered price is accepted without permission
                // and changed stays false, so the line is not flagged as overridden. For example,
                // base 0 and entered 45 gives price 45 and PriceOverridden false.
                if (basePrice > 0 && !(item.AllowPriceOverride && canOverridePrice))
                    throw new PostingException($"Price change not allowed for {item.Name}.");
                price = edited;
                changed = basePrice > 0;
            }
            // This also rejects a negative edited price.
            if (price <= 0)
                throw new PostingException($"{item.Name}: unit price should not be zero — enter the selling rate.");
            if (blockAboveMrp && mrp > 0 && price > mrp)
                throw new PostingException($"{item.Name}: selling price ₹{price:0.00} is above MRP ₹{mrp:0.00}.");

            // The stock check runs only for a non-held sale, and only when the branch blocks
            // negative stock or the item disallows it. Returns and held bills skip it.
            if (req.Kind == SalesKind.Sales && !req.Hold && (blockNegative || !item.AllowNegativeStock))
            {
                var onHand = await _stock.OnHandAsync(companyId, branchId, item.Id, batch?.Id, ct);
                // Free quantity also leaves stock, so it counts against on-hand: on-hand 5, qty 4
                // and free 2 throws. Every line of the same item and batch counts together.
                if (onHand < req.Lines.Where(l => l.ItemId == line.ItemId && l.BatchId == line.BatchId).Sum(l => l.Qty + l.FreeQty))
                    throw new PostingException($"{item.Name}: only {onHand:0.###} in stock.");
            }

            var tax = taxes.GetValueOrDefault(item.TaxRateId);
            // A plain bill (not a tax invoice) zeroes GST and cess on every line. A missing tax
            // rate also gives zero.
            var gst = billOnly ? 0 : tax?.GstPercent ?? 0;
            var cess = billOnly ? 0 : tax?.CessPercent ?? 0;
            var landing = batch is { LandingCost: > 0 } ? batch.LandingCost : item.LandingCost;

            lineInputs.Add(new LineInput(line.Qty, price, item.PriceIncludesTax, gst, cess,
                line.DiscountPercent, line.DiscountAmount, mrp, landing));
            materialized.Add((line, item, batch, price, mrp, gst, cess, changed, landing));
        }

        // A missing or unrecognised rounding setting falls back to rounding to the paise.
        var rounding = Enum.TryParse<RoundingMode>(await _settings.GetAsync(companyId, "sales.rounding", branchId), out var r)
            ? r : RoundingMode.None;
        var pointValue = await _settings.GetDecimalAsync(companyId, "loyalty.pointValue", branchId);

        var bill = GstCalculator.Calculate(new BillInput(lineInputs, isInterState,
            req.BillDiscountAmount, req.BillDiscountPercent,
            new[] { new Charge(req.FreightAmount, req.FreightGstPercent), new Charge(req.LoadingAmount, req.LoadingGstPercent) },
            req.LessAmount, rounding));

        // Zero and negative tenders are dropped before any totals, and they are never saved.
        var tendered = req.Tenders.Where(t => t.Amount > 0).ToList();
        // Credit-against-invoice tenders are not money received, so they leave the unpaid amount
        // as the balance due.
        var paidNow = tendered.Where(t => t.Type != TenderType.CreditAgainstInvoice).Sum(t => t.Amount);
        decimal change = 0, balance = 0;
        // The pattern binds first, so this reads as (Sales or SalesReturn) and not held. Credit
        // notes, purchase returns and held bills skip every payment check.
        if (req.Kind is SalesKind.Sales or SalesKind.SalesReturn && !req.Hold)
        {
            if (paidNow > bill.Net)
            {
                change = paidNow - bill.Net;
                // Change must be coverable by cash. Net 450 with cash 300 and UPI 200 gives change
                // 50, which is allowed; cash 20 with UPI 480 also gives change 50, which is more
                // than 20, so it throws.
                if (change > tendered.Where(t => t.Type == TenderType.Cash).Sum(t => t.Amount))
                    throw new PostingException("Overpayment is only allowed in cash (change is returned in cash).");
            }
            // Net 450 with 400 paid leaves a balance of 50. Overpayment never gives a negative
            // balance.
            balance = Math.Max(0, bill.Net - paidNow);
            if (balance > 0 && customer is null && await _settings.GetBoolAsync(companyId, "sales.creditNeedsCustomer", branchId))
                throw new PostingException("Unpaid balance needs a customer (name & mobile) — legacy rule for credit sales.");

            // Points needed equal the rupee amount divided by the point value, or by 1 when no
            // positive value is set. With a point value of 0.5, a 100 rupee loyalty tender needs
            // 200 points.
            var pts = tendered.Where(t => t.Type == TenderType.LoyaltyPoints).Sum(t => t.Amount) / (pointValue <= 0 ? 1 : pointValue);
            if (pts > 0 && (customer is null || customer.LoyaltyPoints < pts))
                throw new PostingException("Not enough loyalty points.");
        }

        // Everything before this line is reads and checks. If any step below throws, the
        // transaction is disposed without a commit and nothing is saved. A caller's open
        // transaction is joined instead, and the caller commits it.
        await using var tx = _db.Database.CurrentTransaction is null ? await _db.Database.BeginTransactionAsync(ct) : null;

        var kind = req.Kind switch
        {
            SalesKind.SalesReturn => DocumentType.SalesReturn,
            SalesKind.CreditNote => DocumentType.CreditNote,
            SalesKind.PurchaseReturn => DocumentType.PurchaseReturn,
            SalesKind.Quotation => DocumentType.SalesQuote,
            _ when billOnly => DocumentType.Bill,
            _ => DocumentType.TaxInvoice,
        };

        // Held drafts do not consume a series number. They get HOLD- plus the first eight hex
        // digits of the client id in upper case.
        var docNumber = req.Hold
            ? "HOLD-" + req.ClientDocumentId.ToString("N")[..8].ToUpperInvariant()
            : await _numbers.NextAsync(companyId, branchId, kind, date, company.FinancialYearStartMonth, ct);
        // The serial counts every stored document of this branch, date and kind, whatever its
        // status, then adds one.
        var daySerial = await _db.SalesDocuments.CountAsync(d => d.BranchId == branchId && d.Date == date
            && d.Kind == req.Kind, ct) + 1;                                       // per branch / day / kind

        var doc = new SalesDocument
        {
            Id = req.ClientDocumentId, CompanyId = companyId, BranchId = branchId, NodeId = _node.NodeId,
            Kind = req.Kind, Status = req.Hold ? DocumentStatus.Draft : DocumentStatus.Posted,
            Number = docNumber, Date = date, BilledAtUtc = DateTime.UtcNow, DaySerial = daySerial,
            TaxType = req.TaxType, PricingMode = req.PricingMode,
            CustomerId = customer?.Id, CustomerName = customer?.Name ?? req.CustomerName,
            CustomerMobile = customer?.Mobile ?? req.CustomerMobile, CustomerAddress = customer?.Address.Line1,
            CustomerGstin = customer?.Gstin, PlaceOfSupply = placeOfSupply, IsInterState = isInterState,
            SalesmanId = req.SalesmanId, CashierId = cashierId, ReferenceDocumentId = req.ReferenceDocumentId,
            Freight = new ChargeLine { Amount = req.FreightAmount, GstPercent = req.FreightGstPercent,
                GstAmount = GstCalculator.R2(req.FreightAmount * req.FreightGstPercent / 100) },
            Loading = new ChargeLine { Amount = req.LoadingAmount, GstPercent = req.LoadingGstPercent,
                GstAmount = GstCalculator.R2(req.LoadingAmount * req.LoadingGstPercent / 100) },
            GrossAmount = bill.Gross, ItemDiscount = bill.ItemDiscount, BillDiscount = bill.BillDiscount,
            TaxableAmount = bill.Taxable, CgstAmount = bill.Cgst, SgstAmount = bill.Sgst,
            IgstAmount = bill.Igst, CessAmount = bill.Cess, ChargesAmount = bill.ChargesAmount,
            LessAmount = bill.LessAmount, RoundOff = bill.RoundOff, NetAmount = bill.Net,
            MrpTotal = bill.MrpTotal, Savings = bill.Savings, Profit = bill.Profit,
            PaidAmount = paidNow, ChangeReturned = change, BalanceDue = balance,
            TotalQty = req.Lines.Sum(l => l.Qty), TotalItems = req.Lines.Count, Remarks = req.Remarks,
        };

        // bill.Lines is read by position, which assumes the calculator returns one result per
        // input line in the same order.
        for (var i = 0; i < materialized.Count; i++)
        {
            var m = materialized[i]; var line = m.req;
            var result = bill.Lines[i];
            doc.Lines.Add(new SalesLine
            {
                DocumentId = doc.Id, LineNo = i + 1,
                ItemId = m.item.Id, BatchId = m.batch?.Id,
                ItemCode = m.item.Code, ItemName = m.item.Name, LocalName = m.item.LocalName,
                ScannedBarcode = line.ScannedBarcode, HsnCode = m.item.HsnCode,
                UnitCode = units.GetValueOrDefault(m.item.UnitId, "NOS"),
                Qty = line.Qty, FreeQty = line.FreeQty, Mrp = m.mrp, Price = m.price,
                PriceIncludesTax = m.item.PriceIncludesTax, DiscountPercent = line.DiscountPercent,
                DiscountAmount = result.Discount, BillDiscountShare = result.BillDiscountShare,
                TaxableAmount = result.Taxable, GstPercent = m.taxPct, CgstAmount = result.Cgst,
                SgstAmount = result.Sgst, IgstAmount = result.Igst, CessPercent = m.cessPct,
                CessAmount = result.Cess, NetAmount = result.Net, LandingCost = m.landing,
                Profit = result.Profit, SalesmanId = line.SalesmanId ?? req.SalesmanId,
                SerialNumbers = line.SerialNumbers, PriceOverridden = m.priceChanged,
            });
        }

        // Tenders: an explicit account wins, else the payment mode's bank from settings, else the cash account for cash.
        var cashAcc = await SystemAccountAsync(companyId, SystemAccount.Cash, ct);
        foreach (var t in tendered)
        {
            Guid? bank = null;
            // A bank from settings is looked up only for non-cash, non-credit and non-loyalty
            // tenders that have no explicit account, and only a value that parses as a Guid is
            // used.
            if (t.AccountId is null && t.Type is not (TenderType.Cash or TenderType.CreditAgainstInvoice or TenderType.LoyaltyPoints)
                && Guid.TryParse(await _settings.GetAsync(companyId, SettingsService.Keys.PayModeBank(t.Type.ToString()), branchId), out var bankId))
                bank = bankId;
            // The card or wallet surcharge is rounded on its own: 1000 at 2 percent gives 20.00.
            // The voucher later debits it with the tender and credits the card charges account.
            var chargeAmt = GstCalculator.R2(t.Amount * t.ChargePercent / 100);
            doc.Tenders.Add(new Tender
            {
                DocumentId = doc.Id, Type = t.Type, Amount = t.Amount, ChargePercent = t.ChargePercent,
                ChargeAmount = chargeAmt, AccountId = t.AccountId ?? bank ?? (t.Type == TenderType.Cash ? cashAcc : default(Guid?)),
                Reference = t.Reference,
            });
        }

        _db.SalesDocuments.Add(doc);

        // Resuming a held bill cancels the original draft and records the new number as the
        // reason. A missing id, or one no longer in Draft, is ignored.
        if (req.ResumedHeldId is { } heldId)
        {
            var held = await _db.SalesDocuments.FirstOrDefaultAsync(d => d.Id == heldId && d.Status == DocumentStatus.Draft, ct);
            if (held is not null) { held.Status = DocumentStatus.Cancelled; held.CancelReason = $"Resumed as {doc.Number}"; }
        }

        // Stock, accounting and loyalty are written only for posted sales and returns. Held
        // drafts, credit notes and purchase returns save just the document.
        if (doc.Status == DocumentStatus.Posted && req.Kind is SalesKind.Sales or SalesKind.SalesReturn)
        {
            PostStock(doc);
            await PostVoucherAsync(doc, customer, ct);
            await PostLoyaltyAsync(doc, customer, companyId, branchId, ct);
        }

        // The single SaveChangesAsync persists the document, movements, voucher, open bill,
        // loyalty row, the customer's new points and any cancelled draft together, and the commit
        // then makes them visible.
        await _db.SaveChangesAsync(ct);
        if (tx is not null) await tx.CommitAsync(ct);
        return doc;
    }

    /// <summary>
    /// The company's bill layout: the title, header and customer-block switches and the paper from
    /// the company-level settings, the two header texts from the company (sub-heading, then name).
    /// </summary>
    public async Task<BillLayout> BillLayoutAsync(Guid companyId, CancellationToken ct = default)
    {
        var company = await _db.Companies.AsNoTracking().FirstAsync(c => c.Id == companyId, ct);
        return new BillLayout(
            await _settings.GetBoolAsync(companyId, SettingsService.Keys.PrintTitle),
            Enum.TryParse<BillDisplay>(await _settings.GetAsync(companyId, SettingsService.Keys.PrintHeader), out var h) ? h : BillDisplay.Show,
            company.SubHeading, company.Name,
            await _settings.GetBoolAsync(companyId, SettingsService.Keys.PrintCustomerHeader),
            await _settings.GetAsync(companyId, SettingsService.Keys.ReceiptWidthMm) ?? "");
    }

    /// <summary>
    /// A receipt roll (58 or 80 mm) prints every bill portrait; on sheet paper invoices and returns
    /// print landscape and a quotation, a letter, portrait.
    /// </summary>
    public bool IsLandscape(BillKind kind, string appType)
        => kind != BillKind.Quotation && appType is not ("58" or "80");

    /// <summary>
    /// Runs the same three posting steps for a document built elsewhere. It neither saves nor opens
    /// a transaction, so the caller must do both.
    /// </summary>
    public async Task PostPreparedAsync(SalesDocument doc, Party? customer, CancellationToken ct = default)
    {
        PostStock(doc);
        await PostVoucherAsync(doc, customer, ct);
        await PostLoyaltyAsync(doc, customer, doc.CompanyId, doc.BranchId, ct);
    }

    /// <summary>
    /// Adds one movement per line for paid plus free quantity, valued at landing cost. A sale books
    /// it out and a return books it in; 3 paid and 1 free at 12.50 gives 4 units worth 50.00.
    /// </summary>
    void PostStock(SalesDocument doc)
    {
        var ret = doc.Kind == SalesKind.SalesReturn;
        foreach (var line in doc.Lines)
        {
            var qty = line.Qty + line.FreeQty;
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = doc.CompanyId, BranchId = doc.BranchId, ItemId = line.ItemId, BatchId = line.BatchId,
                Type = ret ? MovementType.SaleReturn : MovementType.Sale, Date = doc.Date,
                DocumentId = doc.Id, DocumentLineId = line.Id, DocumentNumber = doc.Number,
                InQty = ret ? qty : 0, OutQty = ret ? 0 : qty, UnitCost = line.LandingCost,
                Value = GstCalculator.R2(qty * line.LandingCost),
            });
        }
    }

    /// <summary>
    /// Builds one voucher where money received and the receivable are debited, and sales and taxes
    /// are credited. A return swaps every side and posts as a credit note. It throws before
    /// anything is added if debits and credits differ.
    /// </summary>
    async Task PostVoucherAsync(SalesDocument doc, Party? customer, CancellationToken ct)
    {
        var ret = doc.Kind == SalesKind.SalesReturn;
        var v = new Voucher { CompanyId = doc.CompanyId, BranchId = doc.BranchId, Status = DocumentStatus.Posted,
            Type = ret ? VoucherType.CreditNote : VoucherType.Sales, Number = doc.Number, Date = doc.Date,
            SourceDocumentId = doc.Id, Narration = $"{(ret ? "Sales return" : "Sales")} {doc.Number}" };

        // E debits, EC credits (sides flipped for a return).
        void E(Guid acc, decimal amt, string? n = null, string? mode = null, string? inst = null)
        {
            if (amt == 0) return;
            v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = acc,
                Debit = ret ? 0 : amt, Credit = ret ? amt : 0, Narration = n, PaymentMode = mode, InstrumentNo = inst });
        }

        // Walk-in bills, and customers without a ledger, post their share to the POS cash system
        // account.
        var partyAccount = customer?.LedgerId ?? await SystemAccountAsync(doc.CompanyId, SystemAccount.WalkInCustomer, ct);
        var cash = await SystemAccountAsync(doc.CompanyId, SystemAccount.Cash, ct);

        decimal cardCharges = 0, changeLeft = doc.ChangeReturned;
        foreach (var t in doc.Tenders)
        {
            var amt = t.Amount;
            // The change handed back is taken off the cash tenders once, so only the cash kept is
            // debited: cash 500 on a 450 net bill debits 450.
            if (t.Type == TenderType.Cash) { var back = Math.Min(changeLeft, amt); amt -= back; changeLeft -= back; }     // only the amount kept is cash-in
            switch (t.Type)
            {
                case TenderType.LoyaltyPoints: E(await SystemAccountAsync(doc.CompanyId, SystemAccount.LoyaltyRedeemed, ct), amt, "Points redeemed"); break;
                case TenderType.CreditAgainstInvoice: break;              // party debited with the balance due below
                case TenderType.CreditNote when ret: break;               // a return's credit note is the balance due below
                default:
                    // A tender with no account falls back to the cash account here, even when it
                    // is not cash. The surcharge is added to the debit, and the card charges total
                    // collects it for the matching credit.
                    E(t.AccountId ?? cash, amt + t.ChargeAmount, $"{t.Type} {doc.Number}", t.Type.ToString(), t.Reference);
                    cardCharges += t.ChargeAmount;
                    break;
            }
        }

        E(partyAccount, doc.BalanceDue, "Balance due");
        // The less amount is a discount given, so it sits on the debit side with the money
        // received.
        E(await SystemAccountAsync(doc.CompanyId, SystemAccount.DiscountAllowed, ct), doc.LessAmount, "Less amount");

        void EC(Guid acc, decimal amt, string? n = null) { if (amt == 0) return;
            v.Entries.Add(new VoucherEntry { VoucherId = v.Id, AccountId = acc, Debit = ret ? amt : 0, Credit = ret ? 0 : amt, Narration = n }); }
        // Freight and loading charges are credited to sales together with the taxable value. Their
        // GST is expected to be inside the tax totals credited below.
        EC(await SystemAccountAsync(doc.CompanyId, ret ? SystemAccount.SalesReturn : SystemAccount.Sales, ct), doc.TaxableAmount + doc.ChargesAmount);
        EC(await SystemAccountAsync(doc.CompanyId, SystemAccount.OutputCgst, ct), doc.CgstAmount);
        EC(await SystemAccountAsync(doc.CompanyId, SystemAccount.OutputSgst, ct), doc.SgstAmount);
        EC(await SystemAccountAsync(doc.CompanyId, SystemAccount.OutputIgst, ct), doc.IgstAmount);
        EC(await SystemAccountAsync(doc.CompanyId, SystemAccount.OutputCess, ct), doc.CessAmount);
        EC(await SystemAccountAsync(doc.CompanyId, SystemAccount.CardChargesCollected, ct), cardCharges);

        var roundAcc = await SystemAccountAsync(doc.CompanyId, SystemAccount.RoundOff, ct);
        // A positive round-off (net rounded up) is credited; a negative one is debited by its
        // size, and zero adds nothing. Round-off -0.40 debits 0.40.
        if (doc.RoundOff > 0) EC(roundAcc, doc.RoundOff); else E(roundAcc, -doc.RoundOff);

        // Defensive — by construction Dr == Cr. If this ever trips, posting fails before commit.
        var debit = v.Entries.Sum(e => e.Debit); var credit = v.Entries.Sum(e => e.Credit);
        if (debit != credit) throw new PostingException($"Internal error: voucher not balanced (Dr {debit:0.00} ≠ Cr {credit:0.00}).");

        _db.Vouchers.Add(v);
        // Only a named customer gets an open bill. A return records it as a payable, and zero
        // credit days leaves the due date empty.
        if (doc.BalanceDue > 0 && customer is not null)
            _db.OpenBills.Add(new OpenBill { CompanyId = doc.CompanyId, BranchId = doc.BranchId, PartyId = customer.Id,
                DocumentId = doc.Id, BillNo = doc.Number, BillDate = doc.Date,
                DueDate = customer.CreditDays > 0 ? doc.Date.AddDays(customer.CreditDays) : null,
                Amount = doc.BalanceDue, IsReceivable = !ret });
    }

    async Task PostLoyaltyAsync(SalesDocument doc, Party? customer, Guid companyId, Guid branchId, CancellationToken ct)
    {
        // Loyalty is skipped for walk-ins; with the enabled setting off no points are earned, but
        // a points tender still takes its points off.
        if (customer is null) return;
        var enabled = await _settings.GetBoolAsync(companyId, "loyalty.enabled", branchId);

        var perPoint = await _settings.GetDecimalAsync(companyId, "loyalty.rupeesPerPoint", branchId);
        var pointValue = await _settings.GetDecimalAsync(companyId, "loyalty.pointValue", branchId);
        var redeemed = doc.Tenders.Where(t => t.Type == TenderType.LoyaltyPoints).Sum(t => t.Amount);
        var redeemedPts = redeemed / (pointValue <= 0 ? 1 : pointValue);
        // Points are earned only on the part not paid with points, and the result is floored. Net
        // 1050, points tender 50 and 100 rupees per point gives floor(1000/100) = 10.
        var earned = enabled && perPoint > 0 ? Math.Floor((doc.NetAmount - redeemed) / perPoint) : 0;

        // A return takes back the points its net would have earned and never counts redemption.
        if (doc.Kind == SalesKind.SalesReturn) { earned = -earned; redeemedPts = 0; }
        if (earned == 0 && redeemedPts == 0) return;

        doc.PointsEarned = earned; doc.PointsRedeemed = redeemedPts;
        // The tracked customer balance is changed here and saved with the rest of the posting.
        customer.LoyaltyPoints += earned - redeemedPts;
        _db.LoyaltyTransactions.Add(new LoyaltyTransaction { CompanyId = companyId, PartyId = customer.Id,
            DocumentId = doc.Id, AtUtc = DateTime.UtcNow, Earned = earned, Redeemed = redeemedPts,
            Note = doc.Number });
    }

    async Task<Guid> SystemAccountAsync(Guid companyId, SystemAccount sys, CancellationToken ct)
    {
        if (_accounts.TryGetValue(sys, out var id)) return id;
        // No matching account gives Guid.Empty, which is turned into a setup error the cashier can
        // act on. Found ids are cached for the life of this instance.
        id = await _db.Accounts.Where(a => a.CompanyId == companyId && a.System == sys).Select(a => a.Id).FirstOrDefaultAsync(ct);
        if (id == Guid.Empty) throw new PostingException($"Default account '{sys}' is not set up (Settings → Default posting accounts).");
        return _accounts[sys] = id;
    }
}

