/*
 * Posts and cancels stock adjustment documents against a company and branch. PostAsync validates
 * the request and works out each line's quantity difference from current on-hand stock. It then
 * writes the document, one stock movement per line, a balancing voucher for the net value and an
 * audit entry, all in a single database transaction. CancelAsync leaves the original rows in place
 * and adds mirror-image movements and vouchers dated today, then marks the document cancelled.
 * MovementFor is shared by posting to tag each movement.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.ComponentModel.DataAnnotations;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// The client builds the doc once with a GUID clientDocumentId; posting is idempotent —
/// the same id returns the doc already on the server. The adjustment can add or remove
/// stock per line; the valuation difference goes to the default Stock-Adjustment-Account.
/// </summary>
public sealed class StockAdjustmentService
{
    /// <summary>
    /// Injected collaborators: _stock supplies on-hand quantities, _numbers assigns document
    /// numbers, _settings reads the negative-stock rule and _node stamps audit rows.
    /// </summary>
    private readonly BririVexDbContext _db;
    private readonly DocumentNumberService _numbers;
    private readonly SettingsService _settings;
    private readonly StockService _stock;
    private readonly NodeIdentity _node;

    public StockAdjustmentService(BririVexDbContext db, DocumentNumberService numbers,
        SettingsService settings, StockService stock, NodeIdentity node)
    {
        _db = db;
        _numbers = numbers;
        _settings = settings;
        _stock = stock;
        _node = node;
    }

    /// <summary>The movement type recorded for one line of an adjustment.</summary>
    public static MovementType MovementFor(AdjustmentReason reason, bool isIn)
        => reason switch
        {
            AdjustmentReason.PhysicalCount => MovementType.InventoryRevaluation,
            AdjustmentReason.Damage when !isIn => MovementType.Damaged,
            AdjustmentReason.Expiry when !isIn => MovementType.Expiry,
            _ => isIn ? MovementType.AdjustmentIn : MovementType.AdjustmentOut,
        };

    public async Task<StockAdjustment> PostAsync(Guid companyId, Guid branchId, Guid userId,
        AdjustmentRequest req, CancellationToken ct = default)
    {
        var existing = await _db.StockAdjustments.Include(a => a.Lines)
            .FirstOrDefaultAsync(a => a.Id == req.ClientDocumentId
                && a.CompanyId == companyId && a.BranchId == branchId, ct);
        if (existing is not null) return existing;

        // These checks run only after the idempotency lookup, so replaying a known id returns the
        // stored document whatever the new request contains.
        if (req.Lines.Count == 0) throw new PostingException("Add at least one item.");
        // The key is the (ItemId, BatchId) pair, so one item may appear on several lines with
        // different batches, and all lines with a null batch for one item count as duplicates.
        if (req.Lines.GroupBy(l => (l.ItemId, l.BatchId))
              .Any(g => g.Count() > 1))
            throw new PostingException("An item is entered twice; combine the rows.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        // With no date given, the server's local date is used, and the lock check below applies to
        // it.
        var date = req.Date ?? DateOnly.FromDateTime(DateTime.Now);
        // The lock is inclusive: with books locked up to the 31st, a date on the 31st is rejected.
        if (company.BooksLockedUpTo is { } locked && date <= locked)
            throw new PostingException($"Books are locked up to {locked:dd-MM-yyyy}.");

        bool blockNeg = await _settings.GetBoolAsync(companyId, "stock.blockNegative",
            branchId, null);

        // Items and batches are loaded in one query each; ids that find no row are only detected
        // inside the loop, which throws for them.
        var itemIds = req.Lines.Select(l => l.ItemId).Distinct().ToList();
        var items = await _db.Items.Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);
        var batchIds = req.Lines.Where(l => l.BatchId.HasValue)
            .Select(l => l.BatchId!.Value).ToList();
        var batches = await _db.Batches.Where(b => batchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, ct);

        var doc = new StockAdjustment
        {
            Id = req.ClientDocumentId, CompanyId = companyId, BranchId = branchId,
            Status = DocumentStatus.Posted, Date = date,
            Reason = req.PhysicalCount ? AdjustmentReason.PhysicalCount : req.Reason,
            Remarks = string.IsNullOrWhiteSpace(req.Remarks) ? null : req.Remarks.Trim(),
        };

        foreach (var l in req.Lines)
        {
            if (!items.TryGetValue(l.ItemId, out var item))
                throw new PostingException("An item on the adjustment no longer exists.");
            if (l.BatchId.HasValue && !batches.ContainsKey(l.BatchId.Value))
                throw new PostingException("A batch on the adjustment no longer exists.");
            Batch? batch = l.BatchId.HasValue && batches.TryGetValue(l.BatchId.Value, out var b)
                ? b : null;

            // On-hand is read per line before anything is saved, and it becomes the line's
            // SystemQty.
            decimal system = await _stock.OnHandAsync(companyId, branchId, item.Id, batch?.Id, ct);
            decimal diff;
            if (req.PhysicalCount)
            {
                // The pattern binds counted only when PhysicalQty has a value, so a missing count
                // throws rather than being read as zero.
                if (l.PhysicalQty is not decimal counted)
                    throw new PostingException($"{item.Name}: enter the counted quantity.");
                if (counted < 0) throw new PostingException($"{item.Name}: counted quantity cannot be negative.");
                // Example: system 10, counted 7 gives diff -3, which becomes an outgoing movement
                // of 3.
                diff = counted - system;
            }
            else
            {
                // Outside count mode, Qty is signed: positive adds stock, negative removes it.
                diff = l.Qty;
            }
            if (diff == 0) continue;                       // a count that matches leaves no line
            // Example: system 2, diff -5 gives -3, which throws only when blockNeg is set.
            if (diff < 0 && blockNeg && system + diff < 0)
                throw new PostingException($"{item.Name}: only {system:0.###} in stock.");

            // PhysicalQty is always system + diff, so in non-count mode it is the resulting stock
            // level. UnitCost prefers the batch landing cost when it is positive and falls back to
            // the item's.
            doc.Lines.Add(new StockAdjustmentLine
            {
                DocumentId = doc.Id,
                ItemId = item.Id,
                BatchId = batch?.Id,
                SystemQty = system,
                PhysicalQty = system + diff,
                DifferenceQty = diff,
                UnitCost = batch is { LandingCost: > 0 } ? batch.LandingCost : item.LandingCost,
            });
        }
        // Reached when every line had a zero difference, or when all lines were skipped.
        if (doc.Lines.Count == 0)
            throw new PostingException(req.PhysicalCount
                ? "Counted stock matches the system stock — nothing to adjust."
                : "Enter a quantity to add or less.");

        // Only the numbering and the writes below happen inside the transaction. Any exception
        // before CommitAsync leaves it uncommitted, and disposal rolls it back.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // The number must exist before the movements and voucher copy it.
        doc.Number = await _numbers.NextAsync(
            companyId, branchId, DocumentType.StockAdjustment, date, company.FinancialYearStartMonth, ct);
        _db.StockAdjustments.Add(doc);

        // Values are totalled per direction, and only their net reaches the ledger, so a count
        // with both gains and losses posts one voucher.
        decimal additions = 0m, deductions = 0m;
        foreach (var l in doc.Lines)
        {
            bool isIn = l.DifferenceQty > 0;
            decimal qty = Math.Abs(l.DifferenceQty);
            // The movement value is GstCalculator.R2 applied to quantity times cost, and that same
            // figure feeds the totals.
            decimal value = BririVex.Domain.Pricing.GstCalculator.R2(qty * l.UnitCost);
            if (isIn) additions += value; else deductions += value;
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = companyId,
                BranchId = branchId,
                ItemId = l.ItemId,
                BatchId = l.BatchId,
                Type = MovementFor(doc.Reason, isIn),
                Date = date,
                DocumentId = doc.Id,
                DocumentLineId = l.Id,
                DocumentNumber = doc.Number,
                InQty = isIn ? qty : 0m,
                OutQty = isIn ? 0m : qty,
                UnitCost = l.UnitCost,
                Value = value,
            });
        }
        // Example: additions 500 and deductions 200 give net 300. Equal totals give net 0, and
        // then no voucher is written.
        await PostVoucherAsync(doc, additions - deductions,
            $"Stock adjustment {doc.Number} ({doc.Reason})", date, ct);

        _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = companyId, BranchId = branchId, UserId = userId, NodeId = _node.NodeId,
            AtUtc = DateTime.UtcNow, Action = "stock.adjustment.post", Entity = "StockAdjustment",
            EntityId = doc.Id, Detail = doc.Number,
        });

        // SaveChanges must succeed before the commit, or nothing is persisted.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }

    // ---- helpers ---------------------------------------------------------

    private async Task PostVoucherAsync(StockAdjustment doc, decimal net, string narration,
        DateOnly date, CancellationToken ct)
    {
        // A net of zero writes no voucher, which leaves the ledger untouched.
        if (net == 0) return;
        // Picks the company's account tagged with the given system role. A Guid.Empty result means
        // none exists, and posting stops with a setup message.
        async Task<Guid> SysAccount(SystemAccount s)
        {
            var id = await _db.Accounts
                .Where(a => a.CompanyId == doc.CompanyId && a.System == s)
                .Select(a => a.Id).FirstOrDefaultAsync(ct);
            return id != Guid.Empty ? id
                : throw new PostingException($"Default account '{s}' is not set up (Settings → Default posting accounts).");
        }

        var adjAccount = await SysAccount(SystemAccount.StockAdjustment);
        var stockAccount = await SysAccount(SystemAccount.Stock);
        // Both entries use the absolute net, so debit equals credit. Example: net -300 debits the
        // adjustment account 300 and credits stock 300.
        decimal a = Math.Abs(net);

        var voucher = new Voucher
        {
            CompanyId = doc.CompanyId,
            BranchId = doc.BranchId,
            Type = VoucherType.Stock,
            Status = DocumentStatus.Posted,
            Number = doc.Number,
            Date = date,
            SourceDocumentId = doc.Id,
            Narration = narration,
        };
        // A gain (stock up) debits stock and credits the adjustment account; a
        // deficit does the reverse.
        voucher.Entries.Add(new VoucherEntry
        {
            VoucherId = voucher.Id, AccountId = net < 0 ? adjAccount : stockAccount,
            Debit = a, Narration = narration,
        });
        // This credit entry mirrors the debit entry above with the accounts swapped.
        voucher.Entries.Add(new VoucherEntry
        {
            VoucherId = voucher.Id, AccountId = net < 0 ? stockAccount : adjAccount,
            Credit = a, Narration = narration,
        });
        _db.Vouchers.Add(voucher);
    }

    /// <summary>
    /// Requires a non-blank reason and a document still in Posted status. The lock is checked
    /// against today, not the document date, because the reversals are dated today.
    /// </summary>
    public async Task<StockAdjustment> CancelAsync(Guid companyId, Guid branchId, Guid userId,
        Guid id, string reason, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new PostingException("Enter the reason for cancelling.");
        var doc = await _db.StockAdjustments.Include(a => a.Lines)
            .FirstOrDefaultAsync(a => a.Id == id && a.BranchId == branchId, ct)
            ?? throw new PostingException("Adjustment not found.");
        if (doc.Status != DocumentStatus.Posted)
            throw new PostingException($"{doc.Number} is already cancelled.");

        var company = await _db.Companies.FirstAsync(c => c.Id == companyId, ct);
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (company.BooksLockedUpTo is { } locked && today <= locked)
            throw new PostingException($"Books are locked up to {locked:dd-MM-yyyy}.");

        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        // Original movements are read untracked, and each gets a new row with in and out
        // quantities swapped and the value negated. They keep the original type and document link,
        // and the originals stay unchanged.
        foreach (var m in await _db.StockMovements.AsNoTracking()
                     .Where(m => m.DocumentId == doc.Id).ToListAsync(ct))
            _db.StockMovements.Add(new StockMovement
            {
                CompanyId = m.CompanyId, BranchId = m.BranchId, ItemId = m.ItemId, BatchId = m.BatchId,
                Type = m.Type, Date = today, DocumentId = doc.Id, DocumentLineId = m.DocumentLineId,
                DocumentNumber = doc.Number, InQty = m.OutQty, OutQty = m.InQty,
                UnitCost = m.UnitCost, Value = -m.Value,
            });

        // Every posted voucher sourced from this document gets a reversing copy with debit and
        // credit swapped. The reversal is also Posted and linked to the document, and the status
        // check at the top stops a second cancel.
        foreach (var v in await _db.Vouchers.AsNoTracking().Include(x => x.Entries)
                     .Where(v => v.SourceDocumentId == doc.Id && v.Status == DocumentStatus.Posted)
                     .ToListAsync(ct))
        {
            var r = new Voucher
            {
                CompanyId = v.CompanyId, BranchId = v.BranchId, Type = v.Type,
                Status = DocumentStatus.Posted, Number = v.Number, Date = today,
                SourceDocumentId = doc.Id, Narration = $"Cancelled {doc.Number}: {reason}",
            };
            foreach (var e in v.Entries)
                r.Entries.Add(new VoucherEntry
                {
                    VoucherId = r.Id, AccountId = e.AccountId,
                    Debit = e.Credit, Credit = e.Debit, Narration = "Reversal",
                });
            _db.Vouchers.Add(r);
        }

        // Cancelled status is what makes a later CancelAsync on this document throw.
        doc.Status = DocumentStatus.Cancelled;
        // The reason is appended to any existing remarks instead of replacing them.
        doc.Remarks = string.IsNullOrWhiteSpace(doc.Remarks)
            ? $"Cancelled: {reason.Trim()}"
            : $"{doc.Remarks} | Cancelled: {reason.Trim()}";
        _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = companyId, BranchId = branchId, UserId = userId, NodeId = _node.NodeId,
            AtUtc = DateTime.UtcNow, Action = "stock.adjustment.cancel", Entity = "StockAdjustment",
            EntityId = doc.Id, Detail = $"{doc.Number}: {reason}",
        });

        // The reversals, status change and audit row are saved together and then committed.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return doc;
    }
}
