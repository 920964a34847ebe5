/*
 * Opens a cashier shift, computes live or final shift totals from sales documents, and closes a
 * shift from a counted denomination breakdown. A cashier may have only one open shift per branch
 * at a time. CloseAsync stamps the close time before calling SummaryAsync, so the summary window
 * ends exactly at the close. A nonzero cash difference becomes a balanced two-line journal
 * voucher. The session changes, the voucher and the audit entry are all committed by one final
 * SaveChangesAsync.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Sync;

namespace BririVex.Infrastructure.Services;

/// <summary>Per cashier cash session (shift): opening float, live expected cash, x/z reports, denomination blind close.</summary>
public sealed class CashSessionService
{
    private readonly BririVexDbContext _db;
    private readonly NodeIdentity _node;

    public CashSessionService(BririVexDbContext db, NodeIdentity node)
    {
        _db = db;
        _node = node;
    }

    /// <summary>Open a new shift. At most one open session per cashier.</summary>
    public async Task<CashSession> OpenAsync(Guid companyId, Guid branchId, Guid cashierId,
        decimal openingFloat, string? notes, CancellationToken ct = default)
    {
        if (openingFloat < 0)
        {
            throw new PostingException("Opening cash cannot be negative.");
        }

        // The open-shift check is scoped to branch and cashier, so the same cashier can still hold
        // an open shift at another branch.
        if (await _db.CashSessions.AnyAsync(s => s.BranchId == branchId && s.CashierId == cashierId
                                              && s.ClosedAtUtc == null, ct))
        {
            throw new PostingException("A shift is already open for this cashier. Close it first.");
        }

        var session = new CashSession
        {
            CompanyId = companyId,
            BranchId = branchId,
            NodeId = _node.NodeId,
            CashierId = cashierId,
            OpenedAtUtc = DateTime.UtcNow,
            OpeningFloat = openingFloat,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
        };
        _db.CashSessions.Add(session);
        await _db.SaveChangesAsync(ct);
        return session;
    }

    /// <summary>Shift totals for the given time window (open sessions: up to now - live X report).</summary>
    public async Task<SessionSummary> SummaryAsync(CashSession s, CancellationToken ct = default)
    {
        // An open session is summarised up to now, and a closed one up to its stored close time.
        // Both ends of the window are inclusive.
        var to = s.ClosedAtUtc ?? DateTime.UtcNow;
        // Voided documents are loaded only so voids can be counted. Totals use posted documents
        // alone.
        var docs = await _db.SalesDocuments.AsNoTracking().Include(d => d.Tenders)
            .Where(d => d.BranchId == s.BranchId && d.CashierId == s.CashierId
                     && (d.Kind == SalesKind.Sales || d.Kind == SalesKind.SalesReturn)
                     && (d.Status == DocumentStatus.Posted || d.Status == DocumentStatus.Cancelled)
                     && d.BilledAtUtc >= s.OpenedAtUtc && d.BilledAtUtc <= to)
            .ToListAsync(ct);

        var sales = docs.Where(d => d.Status == DocumentStatus.Posted).ToList();
        var invoices = sales.Where(d => d.Kind == SalesKind.Sales).ToList();
        var returns = sales.Where(d => d.Kind == SalesKind.SalesReturn).ToList();

        // Invoice cash is net of change returned. For example, a cash tender of 500 with 120
        // change counts as 380.
        var cashSales = invoices.Sum(d => d.Tenders.Where(t => t.Type == TenderType.Cash).Sum(t => t.Amount) - d.ChangeReturned);
        var cashRefunds = returns.Sum(d => d.Tenders.Where(t => t.Type == TenderType.Cash).Sum(t => t.Amount));

        // The Count in each TenderTotal is the number of tender lines of that type, not the number
        // of invoices. Groups are ordered by the tender type's name.
        var totals = invoices
            .SelectMany(d => d.Tenders.Select(t => new
            {
                t.Type,
                // The change comes off the bill's first cash tender only, so two cash tenders lose it once.
                Amount = t.Type == TenderType.Cash && t == d.Tenders.First(x => x.Type == TenderType.Cash) ? t.Amount - d.ChangeReturned : t.Amount
            }))
            .Where(t => t.Type != TenderType.BankTransfer) // transfers have no branch till
            .GroupBy(t => t.Type)
            .Select(g => new TenderTotal(g.Key.ToString(), g.Sum(x => x.Amount), g.Count()))
            .OrderBy(t => t.Type)
            .ToList();

        // Only voided invoices are reported. Cancelled returns are loaded but ignored, and so are
        // held drafts (HOLD- numbers) cancelled when resumed or discarded: they were never posted.
        var voids = docs.Where(d => d.Status == DocumentStatus.Cancelled && d.Kind == SalesKind.Sales && !d.Number.StartsWith("HOLD-")).ToList();
        // For example, a float of 1000, cash sales of 380 and cash refunds of 50 give an expected
        // 1330.
        var expected = s.OpeningFloat + cashSales - cashRefunds;

        return new SessionSummary(s.Id, s.OpeningFloat,
            invoices.Count, invoices.Sum(d => d.NetAmount),
            cashSales, cashRefunds, returns.Count, returns.Sum(d => d.NetAmount),
            invoices.Sum(d => d.BalanceDue),
            voids.Count, voids.Sum(d => d.NetAmount),
            expected, totals, s.OpenedAtUtc, to);
    }

    /// <summary>Standard note/coin denominations (INR), largest first.</summary>
    public static readonly (string Key, decimal Value)[] Denominations =
    {
        ("2000", 2000m), ("500", 500m), ("200", 200m), ("100", 100m), ("50", 50m),
        ("20", 20m), ("10", 10m), ("5", 5m), ("2", 2m), ("1", 1m),
        ("c20", 20m), ("c10", 10m), ("c5", 5m), ("c2", 2m), ("c1", 1m),
    };

    /// <summary>Counted cash from declared denomination quantities.</summary>
    public static decimal Count(IReadOnlyDictionary<string, int> denominations)
    {
        // An empty dictionary yields 0, and zero quantities are accepted. For example,
        // {"500":3,"c10":4} gives 1500 + 40 = 1540.
        decimal total = decimal.Zero;
        foreach (var (key, count) in denominations)
        {
            if (count < 0)
            {
                throw new PostingException("Denomination counts cannot be negative.");
            }
            // Lookup is by key, not value. So "10" and "c10" are distinct entries that add the
            // same 10 each.
            var denom = Denominations.FirstOrDefault(x => x.Key == key);
            if (denom.Key is null)
            {
                throw new PostingException($"Unknown denomination '{key}'.");
            }
            total += denom.Value * count;
        }
        return total;
    }

    /// <summary>Close a shift: blind-count with denominations and post the shortage/excess journal.</summary>
    public async Task<CashSession> CloseAsync(Guid companyId, Guid branchId, Guid userId, Guid sessionId,
        IReadOnlyDictionary<string, int> denominations, string? notes, bool canCloseOthers, CancellationToken ct = default)
    {
        // Matching on the branch as well as the id means a session from another branch reads as
        // not found.
        var session = await _db.CashSessions.FirstOrDefaultAsync(x => x.Id == sessionId && x.BranchId == branchId, ct)
                      ?? throw new PostingException("Shift not found.");
        if (session.ClosedAtUtc is not null)
        {
            throw new PostingException("This shift is already closed.");
        }
        if (session.CashierId != userId && !canCloseOthers)
        {
            throw new PostingException("You can only close your own shift.");
        }

        // Counting happens before the session is modified, so a bad key or negative quantity
        // throws with the session untouched.
        var counted = Count(denominations);
        // This must be set before SummaryAsync, which uses ClosedAtUtc as the end of the sales
        // window.
        session.ClosedAtUtc = DateTime.UtcNow;
        var summary = await SummaryAsync(session, ct);
        session.ExpectedCash = summary.ExpectedCash;
        session.CountedCash = counted;
        // A negative value is a shortage and a positive one an excess. For example, expected 1330
        // and counted 1300 give -30.
        session.Difference = counted - summary.ExpectedCash;
        // Denominations with a zero count are left out of the stored JSON.
        session.DenominationsJson = JsonSerializer.Serialize(denominations
            .Where(kv => kv.Value != 0)
            .ToDictionary(kv => kv.Key, kv => kv.Value));
        if (!string.IsNullOrWhiteSpace(notes))
        {
            // New notes are appended to any notes recorded at open, separated by " | ".
            session.Notes = string.IsNullOrWhiteSpace(session.Notes) ? notes.Trim()
                : session.Notes + " | " + notes.Trim();
        }

        // Settle the difference: cash shortage/excess posted to its accounts.
        if (session.Difference != 0)
        {
            // FirstOrDefaultAsync returns Guid.Empty when the company has no such system account.
            // Throwing here aborts the close before anything is saved.
            async Task<Guid> SystemAccount(SystemAccount a)
            {
                var id = await _db.Accounts.Where(x => x.CompanyId == companyId && x.System == a)
                    .Select(x => x.Id).FirstOrDefaultAsync(ct);
                return id != Guid.Empty ? id
                    : throw new PostingException($"Default account '{a}' is not set up (Settings → Default posting accounts).");
            }

            var cashAcc = await SystemAccount(BririVex.Domain.Accounting.SystemAccount.Cash);
            var diffAcc = await SystemAccount(BririVex.Domain.Accounting.SystemAccount.CashShortExcess);
            // The voucher date comes from local time, while the session and audit timestamps use
            // UTC.
            var today = DateOnly.FromDateTime(DateTime.Now);
            var narration = session.Difference < 0
                ? $"Cash shortage at settlement ({Math.Abs(session.Difference):0.00})"
                : $"Cash excess at settlement ({session.Difference:0.00})";
            // The number is "CS/", the date as yyMMdd, then the last four hex digits of the
            // session id in upper case.
            var voucher = new Voucher
            {
                CompanyId = companyId, BranchId = branchId,
                Type = VoucherType.Journal, Status = DocumentStatus.Posted,
                Number = $"CS/{today:yyMMdd}/{session.Id.ToString("N")[^4..].ToUpperInvariant()}",
                Date = today, SourceDocumentId = session.Id, Narration = narration,
            };
            // A shortage debits the differences account and credits cash; an excess does the
            // reverse. For example, -30 debits differences 30 and credits cash 30.
            var amt = Math.Abs(session.Difference);
            voucher.Entries.Add(new VoucherEntry { VoucherId = voucher.Id,
                AccountId = session.Difference < 0 ? diffAcc : cashAcc, Debit = amt, Narration = narration });
            voucher.Entries.Add(new VoucherEntry { VoucherId = voucher.Id,
                AccountId = session.Difference < 0 ? cashAcc : diffAcc, Credit = amt, Narration = narration });
            _db.Vouchers.Add(voucher);
        }

        // The audit entry is written on every close, including when the difference is zero and no
        // voucher is posted.
        _db.AuditLogs.Add(new AuditLog
        {
            CompanyId = companyId, BranchId = branchId, UserId = userId, NodeId = _node.NodeId,
            AtUtc = DateTime.UtcNow, Action = "sales.cash-session.close", Entity = "CashSession",
            EntityId = session.Id,
            Detail = $"Expected {session.ExpectedCash:0.00}, counted {counted:0.00}, difference {session.Difference:0.00}",
        });
        await _db.SaveChangesAsync(ct);
        return session;
    }
}
