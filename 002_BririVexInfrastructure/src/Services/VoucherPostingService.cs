/*
 * Turns each kind of request (expense or income with GST, contra, payment or receipt, settlement
 * with discount, journal) into balanced double-entry lines and hands them to PostAsync. PostAsync
 * checks the lock date, rounds and validates the lines, and, when editing, cancels the old voucher
 * first. It then numbers the voucher, applies any bill allocations, and commits everything in one
 * SaveChangesAsync. Cancelling never deletes entries: it adds reversing ones, marks the voucher
 * cancelled and removes its allocations. During an edit, ReleasePreviewAsync must run before
 * FifoAsync, because FifoAsync reads the per-bill amounts it stores in _released. System account
 * ids are cached in _system for the life of the service instance.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Posts and cancels manual vouchers (payment, receipt, contra, journal, expense, income) and settles a party's
/// open bills against them.
/// </summary>
public sealed class VoucherPostingService(BririVexDbContext db, DocumentNumberService numbers, SettingsService settings)
{
    /// <summary>
    /// CancelCoreAsync refuses any voucher whose type is not in this list, so only these types can
    /// be cancelled or edited here.
    /// </summary>
    public static readonly VoucherType[] ManualTypes =
        [VoucherType.Payment, VoucherType.Receipt, VoucherType.Contra, VoucherType.Journal, VoucherType.Expense, VoucherType.Income];

    /// <summary>The amounts the voucher being replaced held against each bill, so the on-account FIFO that runs
    /// for its new version treats them as free. Filled by <see cref="ReleasePreviewAsync"/>.</summary>
    private Dictionary<Guid, decimal> _released = [];
    /// <summary>The ids of the system accounts already looked up, by company and kind.</summary>
    private readonly Dictionary<(Guid, SystemAccount), Guid> _system = [];

    /// <summary>
    /// Rounds to two places with halves going away from zero, so 2.345 becomes 2.35 and -2.345
    /// becomes -2.35. Banker's rounding would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Blank or whitespace-only text becomes null and anything else is trimmed. That is why the
    /// "N(x) ?? fallback" pattern below uses the fallback when the user left a field blank.
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The general-ledger leg of an expense or an income.</summary>
    public async Task<Voucher> PostExpenseIncomeAsync(Guid companyId, Guid branchId, bool isExpense, ExpenseIncomeRequest r, Guid? replaces = null, CancellationToken ct = default)
    {
        var kind = isExpense ? "expense" : "income";
        // Zero and negative amounts are both rejected before any lookup is made.
        if (r.Amount <= 0) throw new PostingException("Enter the amount.");
        // Both ends are inclusive, so 0 and 28 are accepted.
        if (r.GstPercent < 0 || r.GstPercent > 28) throw new PostingException("GST % must be between 0 and 28.");
        var ledger = await AccountAsync(r.LedgerId, ct) ?? throw new PostingException($"Choose the {kind} ledger.");
        if (ledger.IsBankOrCash) throw new PostingException($"A cash / bank ledger cannot be the {kind} ledger. Use Contra for transfers.");
        // An expense is debited on an expense ledger and an income credited on an income ledger; a real one
        // lives under the right group.
        var nature = await db.AccountGroups.Where(g => g.Id == ledger.GroupId).Select(g => g.Nature).FirstOrDefaultAsync(ct);
        // These two checks together reject a ledger under the wrong group, and also one whose
        // group lookup finds nothing.
        if (isExpense && nature != AccountNature.Expense) throw new PostingException($"{ledger.Name} is not an expense ledger (it must be under an expense group).");
        if (!isExpense && nature != AccountNature.Income) throw new PostingException($"{ledger.Name} is not an income ledger (it must be under an income group).");

        // The gross is rounded once here, and every tax figure below is worked from this rounded
        // value.
        var gross = R2(r.Amount);
        var lines = new List<VoucherLine>();
        var money = await ResolveMoneyAsync(companyId, branchId, r.Money, ct);
        var tax = 0m;

        // Puts a non-zero amount on the debit side for an expense and on the credit side for an
        // income. The tax lines therefore sit on the same side as the ledger line.
        void Move(Guid acc, decimal amt, string n)
        {
            if (amt != 0)
                lines.Add(isExpense ? new VoucherLine(acc, amt, 0, n) : new VoucherLine(acc, 0, amt, n));
        }

        // The narration falls back to the ledger's name when it is blank.
        Move(ledger.Id, gross, N(r.Narration) ?? ledger.Name);

        if (r.GstPercent > 0)
        {
            if (r.InterState)
            {
                // Inter-state tax goes wholly to IGST. For example, 1000 at 18% gives 180.
                tax = R2(gross * r.GstPercent / 100);
                Move(await SystemAsync(companyId, isExpense ? SystemAccount.InputIgst : SystemAccount.OutputIgst, ct), tax, $"IGST {r.GstPercent:0.##}%");
            }
            else
            {
                // Each half is rounded before doubling, so CGST and SGST are equal and sum exactly
                // to tax. For example, 10.10 at 5% gives halves of 0.2525, rounded to 0.25, and
                // tax of 0.50, where IGST on the same figures would be 0.51.
                decimal half = R2(gross * r.GstPercent / 200);
                tax = half * 2;
                // The label shows half the rate: 18 prints as 9% and 5 prints as 2.5%.
                Move(await SystemAsync(companyId, isExpense ? SystemAccount.InputCgst : SystemAccount.OutputCgst, ct), half, $"CGST {r.GstPercent / 2:0.##}%");
                Move(await SystemAsync(companyId, isExpense ? SystemAccount.InputSgst : SystemAccount.OutputSgst, ct), half, $"SGST {r.GstPercent / 2:0.##}%");
            }
        }

        // The money line is the balancing leg. For an expense of 1000 at 18% intra-state, the
        // voucher is Dr ledger 1000, Dr CGST 90, Dr SGST 90, and Cr bank 1180.
        var total = gross + tax;
        lines.Add(isExpense ? MoneyLine(money, 0, total, ledger.Name) : MoneyLine(money, total, 0, ledger.Name));

        // The category, if one is given, must still exist.
        if (r.CategoryId is { } cat && await db.Lookups.AnyAsync(l => l.Id == cat, ct) is false)
            throw new PostingException("The category no longer exists.");

        // Balance, account existence and the lock date are checked in PostAsync, not here.
        return await PostAsync(companyId, branchId,
            new VoucherDraft(isExpense ? VoucherType.Expense : VoucherType.Income, r.Date, lines,
                N(r.Narration), r.CategoryId, N(r.Reference), N(r.Remarks)),
            replaces, ct);
    }

    /// <summary>Contra — cash ↔ a bank account, or bank ↔ bank. Moves no profit and to no party ledger.</summary>
    public async Task<Voucher> PostContraAsync(Guid companyId, Guid branchId, ContraRequest r, Guid? replaces = null, CancellationToken ct = default)
    {
        // This check, and the different-accounts check below, run before any lookup.
        if (r.Amount <= 0) throw new PostingException("Enter the amount.");
        if (r.FromAccountId == r.ToAccountId) throw new PostingException("From and To accounts must be different.");
        var from = await AccountAsync(r.FromAccountId, ct) ?? throw new PostingException("Choose the From account.");
        var to = await AccountAsync(r.ToAccountId, ct) ?? throw new PostingException("Choose the To account.");
        // Both sides must be cash or bank ledgers, which keeps any party or profit ledger out of a
        // contra.
        if (!from.IsBankOrCash || !to.IsBankOrCash) throw new PostingException("Contra is only between cash and bank ledgers.");
        var amt = R2(r.Amount);
        // An explicit mode wins, and NormalizeMode throws if it is unknown. Otherwise the mode is
        // Cash when either side is the system cash ledger, and BankTransfer when both sides are
        // banks.
        var mode = NormalizeMode(r.PayMode) ?? (from.System == SystemAccount.Cash || to.System == SystemAccount.Cash ? "Cash" : "BankTransfer");
        // Debit the account that came in, credit the one that went out.
        List<VoucherLine> lines =
        [
            new(to.Id, amt, 0, "From " + from.Name, PaymentMode: mode, InstrumentNo: N(r.InstrumentNo), InstrumentDate: r.InstrumentDate),
            new(from.Id, 0, amt, "To " + to.Name, PaymentMode: mode, InstrumentNo: N(r.InstrumentNo), InstrumentDate: r.InstrumentDate),
        ];
        // Without a narration, the voucher reads "From → To" using the two ledger names.
        return await PostAsync(companyId, branchId,
            new VoucherDraft(VoucherType.Contra, r.Date, lines, N(r.Narration) ?? from.Name + " → " + to.Name,
                Reference: N(r.Reference)),
            replaces, ct);
    }

    /// <summary>Payment (money out) or Receipt (money in) against a ledger.</summary>
    public async Task<Voucher> PostLedgerVoucherAsync(Guid companyId, Guid branchId, LedgerVoucherRequest r, Guid? replaces = null, CancellationToken ct = default)
    {
        // The amount must be positive. It is rounded below, before the lines are built.
        if (r.Amount <= 0) throw new PostingException("Enter the amount.");
        var ledger = await AccountAsync(r.LedgerId, ct) ?? throw new PostingException("Choose the ledger.");
        // Cash or bank ledgers are refused here, so the two legs never land on the same kind of
        // account.
        if (ledger.IsBankOrCash) throw new PostingException("For cash ↔ bank transfers use Contra.");
        // The money leg is resolved before the lines are built, and it may throw if no bank is
        // linked for the mode.
        var money = await ResolveMoneyAsync(companyId, branchId, r.Money, ct);
        var amt = R2(r.Amount);

        // Payment: ledger is debited, bank credited. Receipt: bank debited, ledger credited.
        List<VoucherLine> lines = !r.IsReceipt
            ? [new VoucherLine(ledger.Id, amt, 0, N(r.Narration)), MoneyLine(money, 0, amt, ledger.Name)]
            : [MoneyLine(money, amt, 0, ledger.Name), new VoucherLine(ledger.Id, 0, amt, N(r.Narration))];

        // On-account settlement against the party's open bills, oldest first, capped at the amount.
        var party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.LedgerId == ledger.Id, ct);
        // Allocations stay null when the ledger belongs to no party, so PostAsync settles no
        // bills.
        IReadOnlyList<BillAllocationRequest>? allocations = null;
        if (party is not null)
        {
            // On an edit, the old version's holdings must be recorded before FIFO runs. Otherwise
            // the bills it already covers look settled and are skipped.
            if (replaces is { } oldId) await ReleasePreviewAsync(oldId, ct);
            // A receipt settles the party's receivable bills and a payment its payable ones,
            // oldest first, up to the rounded amount.
            allocations = await FifoAsync(party.Id, r.IsReceipt, amt, ct);
        }

        // The default narration is "Received from X" or "Paid to X", using the ledger's name.
        return await PostAsync(companyId, branchId,
            new VoucherDraft(r.IsReceipt ? VoucherType.Receipt : VoucherType.Payment, r.Date, lines,
                N(r.Narration) ?? (r.IsReceipt ? "Received from" : "Paid to") + " " + ledger.Name,
                Reference: N(r.Reference), Remarks: N(r.Remarks), PartyId: party?.Id, Allocations: allocations),
            replaces, ct);
    }

    /// <summary>
    /// A receipt against a customer, or a payment to a supplier, posted from one money entry with the
    /// <b>discount beside it</b>: the bank or cash gets the money that moved, the party's ledger gets the total
    /// it cleared, and the discount goes to the discount ledger
    /// (discount allowed for a customer, discount received for a supplier).
    ///
    /// The allocations settle the bills by the <i>total</i> — the party gave value for the discount too.
    /// </summary>
    public async Task<Voucher> PostSettlementAsync(Guid companyId, Guid branchId, bool isReceipt, PartySettlementRequest r, Guid? replaces = null, CancellationToken ct = default)
    {
        // Negative amounts are rejected separately. A zero amount with a positive discount is
        // allowed as a pure discount write-off.
        if (r.Amount < 0 || r.Discount < 0) throw new PostingException("Amount and discount cannot be negative.");
        var amt = R2(r.Amount);
        var disc = R2(r.Discount);
        // For example, a receipt of 950 with a discount of 50 gives Dr bank 950, Dr discount
        // allowed 50, and Cr party 1000, and the bills are settled by 1000.
        var total = amt + disc;
        // Rejects the case where both the amount and the discount are zero.
        if (total <= 0) throw new PostingException("Enter the amount.");

        var party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == r.PartyId, ct)
            ?? throw new PostingException(isReceipt ? "Choose the customer." : "Choose the supplier.");

        var lines = new List<VoucherLine>();
        // When only a discount is entered, no cash or bank ledger is resolved or needed.
        if (amt > 0)
        {
            var money = await ResolveMoneyAsync(companyId, branchId, r.Money, ct);
            // A receipt puts the money in; a payment takes it out.
            lines.Add(isReceipt ? MoneyLine(money, amt, 0, party.Name) : MoneyLine(money, 0, amt, party.Name));
        }
        // The discount sits on the same side as the money leg, so the two together match the
        // party's total.
        if (disc > 0)
        {
            // The discount part of the settled total, which keeps the voucher balanced.
            var sys = isReceipt ? SystemAccount.DiscountAllowed : SystemAccount.DiscountReceived;
            // For a receipt, discount allowed is debited. For a payment, discount received is
            // credited.
            lines.Add(isReceipt
                ? new VoucherLine(await SystemAsync(companyId, sys, ct), disc, 0, "Discount allowed")
                : new VoucherLine(await SystemAsync(companyId, sys, ct), 0, disc, "Discount received"));
        }
        // The party's part. A receipt clears what they owed (credit); a payment clears what is owed to them (debit).
        lines.Add(isReceipt
            ? new VoucherLine(party.LedgerId, 0, total, N(r.Narration))
            : new VoucherLine(party.LedgerId, total, 0, N(r.Narration)));

        // Settle the bills by the total. An explicit allocation list keeps the dialog's own picks intact; without
        // one, or when asked to, the bills are settled oldest first.
        var allocations = r.Allocations?.Where(a => a.Amount != 0).ToList();
        // FIFO replaces the caller's list when AutoAllocate is set or no list was sent. A list
        // whose entries are all zero ends up empty but not null, so no bills are settled.
        if (r.AutoAllocate || allocations is null)
        {
            // The release is recorded only when FIFO is about to run, because explicit picks come
            // from the dialog as they are.
            if (replaces is { } oldId) await ReleasePreviewAsync(oldId, ct);
            // FIFO is capped at the total rather than the cash amount, because the discount also
            // settles bills.
            allocations = await FifoAsync(party.Id, isReceipt, total, ct);
        }

        return await PostAsync(companyId, branchId,
            new VoucherDraft(isReceipt ? VoucherType.Receipt : VoucherType.Payment, r.Date, lines,
                N(r.Narration) ?? (isReceipt ? "Received from" : "Paid to") + " " + party.Name,
                Reference: N(r.Reference), Remarks: N(r.Remarks), PartyId: party.Id, Allocations: allocations),
            replaces, ct);
    }

    /// <summary>Any Dr/Cr entry.</summary>
    public Task<Voucher> PostJournalAsync(Guid companyId, Guid branchId, JournalRequest r, Guid? replaces = null, CancellationToken ct = default) =>
        PostAsync(companyId, branchId,
            new VoucherDraft(VoucherType.Journal, r.Date,
                [.. r.Lines.Where(l => l.Debit != 0 || l.Credit != 0).Select(l => l with { Narration = N(l.Narration) })],
                N(r.Narration), Reference: N(r.Reference)),
            replaces, ct);

    // ──────────────────────────────────────────────────────── posting core

    /// <summary>
    /// Validates, books and numbers a voucher, then settles any open bills against it.
    /// <paramref name="replaces"/> makes this the new version of an existing voucher: same number, the old one
    /// cancelled as edited. The type is fixed — an edit that changes it should be a cancel and a fresh voucher.
    ///
    /// Throws <see cref="PostingException"/> with a message a user can act on. Returns the posted voucher with
    /// its entries.
    /// </summary>
    public async Task<Voucher> PostAsync(Guid companyId, Guid branchId, VoucherDraft d, Guid? replaces = null, CancellationToken ct = default)
    {
        // No voucher may be dated on or before the books' locked-up date.
        var company = await db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // A voucher dated on the lock date itself is rejected, not just one dated before it.
        CheckLock(company.BooksLockedUpTo, d.Date);

        // Each line is rounded before the checks and sums, so the balance test compares the same
        // figures that will be stored.
        var lines = d.Lines.Select(l => l with { Debit = R2(l.Debit), Credit = R2(l.Credit) }).ToList();
        // A line is rejected if its debit or credit is negative, or if it carries both.
        if (lines.Any(l => l.Debit < 0 || l.Credit < 0)) throw new PostingException("Debit and credit amounts cannot be negative.");
        if (lines.Any(l => l.Debit != 0 && l.Credit != 0)) throw new PostingException("A line can have either a debit or a credit amount, not both.");
        // All-zero lines are dropped only after the checks above, so a line holding both a debit
        // and a credit still fails.
        lines = [.. lines.Where(l => l.Debit != 0 || l.Credit != 0)];
        // Because every line is now one-sided and the balance check follows, having two lines
        // forces at least one debit and one credit.
        if (lines.Count < 2) throw new PostingException("A voucher needs at least one debit and one credit line.");

        var dr = lines.Sum(l => l.Debit);
        var cr = lines.Sum(l => l.Credit);
        // For example, lines of 33.333, 33.333 and 33.334 round to 99.99 against a credit of 100,
        // and this check fails.
        if (dr != cr) throw new PostingException($"Voucher is not balanced: Debit {dr:0.00} ≠ Credit {cr:0.00}.");

        var ids = lines.Select(l => l.AccountId).Distinct().ToList();
        // All the ledgers are fetched in one query. A missing or inactive one stops the post
        // before anything is changed.
        var accounts = await db.Accounts.Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id, ct);
        foreach (var id in ids)
        {
            if (!accounts.TryGetValue(id, out var a)) throw new PostingException("A ledger on the voucher no longer exists.");
            if (!a.IsActive) throw new PostingException($"Ledger {a.Name} is inactive.");
        }

        Voucher? old = null;
        if (replaces is { } oldId)
        {
            // The old voucher's entries are loaded because CancelCoreAsync adds reversing copies
            // of them.
            old = await db.Vouchers.Include(v => v.Entries).FirstOrDefaultAsync(v => v.Id == oldId, ct)
                ?? throw new PostingException("The voucher being edited no longer exists.");
            // Changing the type is refused because the number is reused below and is drawn from
            // the type's numbering line.
            if (old.Type != d.Type) throw new PostingException("A voucher cannot change its type when edited.");
            // Releases this version's bill allocations and reverses its entries, before the replacement posts.
            await CancelCoreAsync(company.BooksLockedUpTo, old, "Edited — replaced by a new version", ct);
        }

        // An edit keeps the old number. A new voucher draws the next number for its document type,
        // date and the company's financial-year start month.
        var v = new Voucher
        {
            CompanyId = companyId, BranchId = branchId,
            Type = d.Type, Status = DocumentStatus.Posted, Date = d.Date,
            Number = old?.Number ?? await numbers.NextAsync(companyId, branchId, DocTypeOf(d.Type), d.Date,
                         company.FinancialYearStartMonth, ct),
            Narration = d.Narration, CategoryId = d.CategoryId, Reference = d.Reference,
            Remarks = d.Remarks, PartyId = d.PartyId,
        };
        // Instrument numbers are trimmed again here because journal lines reach this point without
        // passing through ResolveMoneyAsync.
        foreach (var l in lines)
            v.Entries.Add(new VoucherEntry
            {
                VoucherId = v.Id, AccountId = l.AccountId, Debit = l.Debit, Credit = l.Credit,
                Narration = l.Narration,
                PaymentMode = l.PaymentMode, InstrumentNo = N(l.InstrumentNo), InstrumentDate = l.InstrumentDate,
            });

        // A null list counts as no allocations, and zero-amount entries are ignored.
        var allocations = (d.Allocations ?? []).Where(a => a.Amount != 0).ToList();
        if (allocations.Count > 0)
        {
            // Allocations without a party are refused, since the bills must be checked against
            // that party.
            if (d.PartyId is not Guid partyId) throw new PostingException("Bill allocation needs a party.");
            var party = await db.Parties.AsNoTracking().FirstAsync(p => p.Id == partyId, ct);
            if (allocations.Any(a => a.Amount < 0)) throw new PostingException("Allocated amounts cannot be negative.");
            // Each bill may appear only once, so one allocation cannot be split across duplicate
            // entries.
            if (allocations.GroupBy(a => a.OpenBillId).Any(g => g.Count() > 1)) throw new PostingException("A bill is allocated twice.");

            // A payment settles on the party's debit side; anything else on its credit (receivable) side.
            var partySettled = lines.Where(l => l.AccountId == party.LedgerId).Sum(l => d.Type == VoucherType.Payment ? l.Debit : l.Credit);
            // The allocations may total less than the party's leg, but not more. For example, with
            // a 1000 credit to the party, 600 + 400 passes and 600 + 500 fails.
            var allocTotal = R2(allocations.Sum(a => a.Amount));
            if (allocTotal > partySettled) throw new PostingException($"Allocated {allocTotal:0.00} is more than the amount {partySettled:0.00}.");

            var billIds = allocations.Select(a => a.OpenBillId).ToList();
            // During an edit, bills already loaded by CancelCoreAsync come back as the same
            // tracked instances. Their Settled value is already reduced, so the balance check
            // below sees the freed amount.
            var bills = await db.OpenBills.Where(b => billIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
            // Only a Payment settles payable bills. A Receipt, a Journal or any other type settles
            // receivable ones.
            var expectReceivable = d.Type != VoucherType.Payment;
            foreach (var a in allocations)
            {
                if (!bills.TryGetValue(a.OpenBillId, out var bill) || bill.PartyId != partyId)
                    throw new PostingException("An allocated bill does not belong to this party.");
                if (bill.IsReceivable != expectReceivable)
                    throw new PostingException($"Bill {bill.BillNo} is not a {(expectReceivable ? "receivable" : "payable")} bill.");
                var amt = R2(a.Amount);
                // Each bill is checked against its own remaining balance. A bill of 500 with 300
                // settled takes at most 200.
                if (amt > bill.Amount - bill.Settled)
                    throw new PostingException($"Bill {bill.BillNo}: allocation {amt:0.00} is more than its balance {bill.Amount - bill.Settled:0.00}.");
                // Settled is raised on the tracked bill and saved together with the voucher and
                // its allocation rows.
                bill.Settled += amt;
                db.BillAllocations.Add(new BillAllocation { OpenBillId = bill.Id, VoucherId = v.Id, Date = d.Date, Amount = amt });
            }
        }

        db.Vouchers.Add(v);
        // This single save commits the cancelled old version, the new voucher, its entries and the
        // bill updates together.
        await db.SaveChangesAsync(ct);
        return v;
    }

    /// <summary>Cancels a manual voucher and every bill allocation that belonged to it.</summary>
    public async Task CancelAsync(Guid companyId, Guid voucherId, string reason, CancellationToken ct = default)
    {
        var company = await db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var v = await db.Vouchers.Include(x => x.Entries).FirstOrDefaultAsync(x => x.Id == voucherId, ct)
            ?? throw new PostingException("Voucher not found.");
        // A blank reason is recorded as "Cancelled".
        await CancelCoreAsync(company.BooksLockedUpTo, v, N(reason) ?? "Cancelled", ct);
        await db.SaveChangesAsync(ct);
    }

    private async Task CancelCoreAsync(DateOnly? locked, Voucher v, string reason, CancellationToken ct)
    {
        // A voucher that is already cancelled, including one replaced by an edit, cannot be
        // cancelled again.
        if (v.Status != DocumentStatus.Posted) throw new PostingException($"Voucher {v.Number} is already cancelled.");
        // Vouchers raised by a bill, marked by a source document or a non-manual type, are left to
        // that bill's own cancel or return.
        if (v.SourceDocumentId is not null || Array.IndexOf(ManualTypes, v.Type) < 0)
            throw new PostingException($"Voucher {v.Number} was generated by a bill. Cancel or return the bill instead.");
        // The lock is checked against the voucher's own date, so an old voucher inside locked
        // books cannot be cancelled or edited.
        CheckLock(locked, v.Date);

        // The loop runs over a snapshot because it adds to the collection it reads. Each reversal
        // swaps debit and credit, so the voucher nets to zero.
        foreach (var e in v.Entries.ToList())
            v.Entries.Add(new VoucherEntry
            {
                VoucherId = v.Id, AccountId = e.AccountId, Debit = e.Credit, Credit = e.Debit,
                Narration = "Reversal: " + reason, PaymentMode = e.PaymentMode, InstrumentNo = e.InstrumentNo, InstrumentDate = e.InstrumentDate,
            });
        v.Status = DocumentStatus.Cancelled;
        v.CancelReason = reason;

        // Every allocation the voucher made is removed and its amount taken back off the bill.
        var allocs = await db.BillAllocations.Where(a => a.VoucherId == v.Id).ToListAsync(ct);
        var billIds = allocs.Select(a => a.OpenBillId).Distinct().ToList();
        var bills = await db.OpenBills.Where(b => billIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        foreach (var a in allocs)
        {
            // Settled never drops below zero. A bill that is not found is skipped, but its
            // allocation row is still removed.
            if (bills.TryGetValue(a.OpenBillId, out var bill)) bill.Settled = Math.Max(0, bill.Settled - a.Amount);
            db.BillAllocations.Remove(a);
        }
    }

    /// <summary>
    /// Records how much of <paramref name="oldVoucherId"/>'s allocations each bill held, so the FIFO that runs
    /// while that voucher is being replaced treats it as free — otherwise an edit would count the party's
    /// existing allocation against them and could fail "More than the amount" on a figure that is right.
    /// </summary>
    private async Task ReleasePreviewAsync(Guid oldVoucherId, CancellationToken ct)
    {
        // The read is untracked, so nothing here is changed in the database.
        var allocs = await db.BillAllocations.AsNoTracking().Where(a => a.VoucherId == oldVoucherId).ToListAsync(ct);
        // The dictionary is replaced on each call and summed per bill. For example, old
        // allocations of 200 and 100 on bill B give _released[B] = 300.
        _released = allocs.GroupBy(a => a.OpenBillId).ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));
    }

    private static void CheckLock(DateOnly? locked, DateOnly date)
    {
        // A null lock means no check is made. With a lock of 31-03, a voucher dated 31-03 fails
        // and one dated 01-04 passes.
        if (locked is { } l && date <= l)
            throw new PostingException($"Books are locked up to {l:dd-MM-yyyy}. Entries on or before that date cannot be added, edited or cancelled.");
    }

    /// <summary>The numbering line a voucher type draws from.</summary>
    public static DocumentType DocTypeOf(VoucherType t) => t switch
    {
        VoucherType.Expense => DocumentType.Expense,
        VoucherType.Income => DocumentType.Income,
        VoucherType.Contra => DocumentType.Contra,
        VoucherType.Receipt => DocumentType.Receipt,
        VoucherType.Payment => DocumentType.Payment,
        _ => DocumentType.Journal,
    };

    // ──────────────────────────────────────────────── bills & balances

    /// <summary>A party's outstanding bills, oldest first. Fully-settled bills are kept only if asked for.</summary>
    /// <param name="releaseVoucherId">The voucher being edited — its own allocations count as free, so a bill it
    /// was put against isn't taken a second time by the replacement. No effect on a new voucher.</param>
    public async Task<List<OpenBillView>> OpenBillsAsync(Guid partyId, bool? receivable = null, bool includeSettled = false, CancellationToken ct = default, Guid? releaseVoucherId = null)
    {
        // Every query here is untracked, so the views never change the stored bills.
        var q = db.OpenBills.AsNoTracking().Where(b => b.PartyId == partyId);
        if (receivable is { } r) q = q.Where(b => b.IsReceivable == r);
        // Today's date is used only to give each bill its age in days.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The allocations the voucher being edited put against each bill — taken off the settled amount, as if
        // that version weren't there.
        var released = new Dictionary<Guid, decimal>();
        // Allocations from the voucher being edited are summed per bill, the same way
        // ReleasePreviewAsync does.
        if (releaseVoucherId is { } rv)
            foreach (var a in await db.BillAllocations.AsNoTracking().Where(a => a.VoucherId == rv).ToListAsync(ct))
                released[a.OpenBillId] = released.GetValueOrDefault(a.OpenBillId) + a.Amount;
        // The released amount comes off Settled. For example, a bill of 1000 with 600 settled, 200
        // of it by the edited voucher, shows 400 settled and a balance of 600. Bills are ordered
        // by date, with "Opening" first on a date, then by bill number.
        return [.. (await q.ToListAsync(ct))
            .Select(b => { var s = b.Settled - released.GetValueOrDefault(b.Id); return new OpenBillView(b.Id, b.BillNo, b.BillDate, b.DueDate, b.IsReceivable, b.Amount, s, b.Amount - s, today.DayNumber - b.BillDate.DayNumber, b.DocumentId); })
            .Where(b => includeSettled || b.Balance > 0)
            .OrderBy(b => b.BillDate).ThenBy(b => b.BillNo == "Opening" ? 0 : 1).ThenBy(b => b.BillNo, StringComparer.Ordinal)];
    }

    /// <summary>Oldest-first allocation of a lump amount across a party's open bills.</summary>
    public async Task<List<BillAllocationRequest>> FifoAsync(Guid partyId, bool receivable, decimal amount, CancellationToken ct = default)
    {
        // Returns an empty list when there are no bills or the amount is zero or less.
        List<BillAllocationRequest> result = [];
        var left = amount;
        // The freed amounts serve this one run only, so a later FIFO on the same instance frees nothing.
        var released = _released; _released = [];
        // Fully settled bills are fetched too, because one held entirely by the voucher being
        // replaced becomes free again once _released is added.
        foreach (var b in await OpenBillsAsync(partyId, receivable, includeSettled: true, ct: ct))
        {
            if (left <= 0) break;
            // Free again when the voucher being replaced is the one holding it.
            var open = b.Balance + released.GetValueOrDefault(b.Id);
            // Bills with nothing free are skipped, and the loop stops once the amount is used up.
            if (open <= 0) continue;
            var amt = Math.Min(open, left);
            result.Add(new BillAllocationRequest(b.Id, amt));
            left -= amt;
        }
        return result;
    }

    public async Task<(decimal Opening, decimal Debit, decimal Credit, decimal Closing)> BalanceAsync(Guid accountId, DateOnly? asOf = null, CancellationToken ct = default)
    {
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == accountId, ct)
            ?? throw new PostingException("Ledger not found.");
        // Only entries on active vouchers count. A cancelled voucher drops out entirely, including
        // its reversal rows.
        var q = db.VoucherEntries.AsNoTracking().Join(db.Vouchers.AsNoTracking(),
                e => e.VoucherId, v => v.Id, (e, v) => new { e, v })
            .Where(x => x.e.AccountId == accountId && x.v.Status == DocumentStatus.Posted)
            .Select(x => new { x.v.Date, x.e.Debit, x.e.Credit });
        // The as-of date is inclusive.
        if (asOf is { } d) q = q.Where(x => x.Date <= d);
        var rows = await q.ToListAsync(ct);
        var debit = rows.Sum(x => x.Debit);
        var credit = rows.Sum(x => x.Credit);
        // The ledger's own opening balance, plus the movement on active vouchers.
        return (account.OpeningBalance, debit, credit, account.OpeningBalance + debit - credit);
    }

    /// <summary>
    /// The ledgers among <paramref name="ledgerIds"/> whose balance is not zero: the opening balance plus the
    /// entries of posted vouchers, as <see cref="BalanceAsync"/> works it out.
    /// </summary>
    public async Task<List<Guid>> LedgersWithBalanceAsync(IQueryable<Guid> ledgerIds, CancellationToken ct = default) =>
        await db.Accounts.AsNoTracking()
            .Where(a => ledgerIds.Contains(a.Id)
                && a.OpeningBalance + db.VoucherEntries.Join(db.Vouchers, e => e.VoucherId, v => v.Id, (e, v) => new { e, v })
                    .Where(x => x.e.AccountId == a.Id && x.v.Status == DocumentStatus.Posted)
                    .Sum(x => x.e.Debit - x.e.Credit) != 0)
            .Select(a => a.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Copies the resolved mode and instrument details onto the line, so the cash or bank entry
    /// records how the money moved.
    /// </summary>
    private static VoucherLine MoneyLine(ResolvedMoney m, decimal dr, decimal cr, string narration) =>
        new(m.AccountId, dr, cr, narration, PaymentMode: m.Mode, InstrumentNo: m.InstrumentNo, InstrumentDate: m.InstrumentDate);

    /// <summary>A pay mode, canonicalized to a <c>TenderType</c> name, with the GPay/online and NEFT/RTGS aliases
    /// resolved. Null comes back as null.</summary>
    public static string? NormalizeMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return null;
        // Spaces and hyphens are removed, so "Bank Transfer" becomes BankTransfer and "G-Pay"
        // becomes GPay, which then maps to Upi.
        var m = mode.Trim().Replace(" ", "").Replace("-", "");
        if (m.Equals("gpay", StringComparison.OrdinalIgnoreCase) || m.Equals("online", StringComparison.OrdinalIgnoreCase)) m = "Upi";
        if (m.Equals("neft", StringComparison.OrdinalIgnoreCase) || m.Equals("rtgs", StringComparison.OrdinalIgnoreCase)) m = "BankTransfer";
        // Parsing ignores case. The IsDefined check rejects numeric text that parses to a value no
        // TenderType member has.
        if (!Enum.TryParse<TenderType>(m, true, out var t) || !Enum.IsDefined(t))
            throw new PostingException($"Unknown pay mode '{mode}'.");
        // Returns the member's own spelling, so "upi" comes back as Upi.
        return t.ToString();
    }

    /// <summary>
    /// Resolves a pay mode to (bank-or-cash account, canonical mode). A picked ledger wins; otherwise Cash goes
    /// to the cash ledger and anything else to the bank the PayMode Bank Link setting names.
    /// </summary>
    private async Task<ResolvedMoney> ResolveMoneyAsync(Guid companyId, Guid branchId, MoneyLeg m, CancellationToken ct)
    {
        // A blank mode means Cash.
        var mode = NormalizeMode(m.PayMode) ?? "Cash";
        // Cheque is the only mode that requires an instrument number.
        if (mode == "Cheque" && string.IsNullOrWhiteSpace(m.InstrumentNo))
            throw new PostingException("Enter the cheque number.");

        Guid bankId;
        // A picked ledger wins over the mode-based lookup, but it must be a cash or bank ledger.
        if (m.AccountId is { } picked)
        {
            var a = await AccountAsync(picked, ct) ?? throw new PostingException("The cash / bank ledger no longer exists.");
            if (!a.IsBankOrCash) throw new PostingException($"{a.Name} is not a cash / bank ledger.");
            bankId = a.Id;
        }
        else if (mode == "Cash")
        {
            bankId = await SystemAsync(companyId, SystemAccount.Cash, ct);
        }
        else if (Guid.TryParse(await settings.GetAsync(companyId, SettingsService.Keys.PayModeBank(mode), branchId), out var link))
        {
            bankId = link;
        }
        else
        {
            throw new PostingException($"Choose the bank for {mode} (or link it in Master → Paymode Bank Link).");
        }
        return new ResolvedMoney(bankId, mode, N(m.InstrumentNo), m.InstrumentDate);
    }

    /// <summary>
    /// The query is tracked, unlike the read-only views.
    /// </summary>
    private Task<Account?> AccountAsync(Guid id, CancellationToken ct) =>
        db.Accounts.FirstOrDefaultAsync(a => a.Id == id, ct);

    private async Task<Guid> SystemAsync(Guid companyId, SystemAccount sys, CancellationToken ct)
    {
        // Kinds already looked up for this company come from _system.
        if (_system.TryGetValue((companyId, sys), out var id)) return id;
        id = await db.Accounts.Where(a => a.CompanyId == companyId && a.System == sys).Select(a => a.Id).FirstOrDefaultAsync(ct);
        // FirstOrDefaultAsync yields an empty GUID when no such account exists, and that is
        // reported as a setup error.
        if (id == Guid.Empty) throw new PostingException($"Default account '{sys}' is not set up (Settings → Default posting accounts).");
        return _system[(companyId, sys)] = id;
    }

    /// <summary>
    /// Carries the cash or bank account chosen by ResolveMoneyAsync, with the canonical mode and
    /// trimmed instrument number, for MoneyLine to copy onto lines.
    /// </summary>
    private sealed record ResolvedMoney(Guid AccountId, string Mode, string? InstrumentNo, DateOnly? InstrumentDate);
}
