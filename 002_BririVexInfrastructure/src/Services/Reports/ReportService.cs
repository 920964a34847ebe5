/*
 * Builds the read-only reports behind api/reports from what the posting services write: posted
 * vouchers and their entries (ledger, books, final accounts), open bills and their allocations
 * (outstanding), stock movements (stock reports, stock value), and posted sales and purchase
 * documents with their lines and tenders (trade, GST, settlement and movers). Every query is
 * untracked and limited to the scope's company and, unless AllBranches is set, its branch; a
 * cancelled document or voucher never counts (a cancellation's reversal is itself posted). Filters
 * on ids, kinds and dates run in the database; decimal sums run in memory or through
 * PortableQueries, so they stay exact on SQLite.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Inventory;
using BririVex.Domain.Pricing;
using BririVex.Domain.Purchasing;
using BririVex.Domain.Sales;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services.Reports;

/// <summary>The company and branch a report reads; AllBranches widens it to every branch of the company.</summary>
public sealed record ReportScope(Guid CompanyId, Guid BranchId, bool AllBranches);

/// <summary>Reports over the books, stock and trade documents of one scope.</summary>
public sealed class ReportService(BririVexDbContext db)
{
    // ──────────────────────────────────────────────── books

    /// <summary>
    /// Statement of one or more ledgers: the balance before <paramref name="from"/> (opening balance
    /// plus earlier entries), each entry of the period with the other ledgers of its voucher as
    /// particulars and a running balance (debit positive), and the closing balance.
    /// </summary>
    public Task<LedgerReport> LedgerAsync(ReportScope s, IReadOnlyList<Guid> accountIds, DateOnly from, DateOnly to,
        VoucherType? type = null, CancellationToken ct = default)
        => StatementAsync(s, accountIds, from, to, type, null, ct);

    /// <summary>
    /// Cash / bank book: the statement of the chosen cash or bank ledger (the cash ledger when none
    /// is chosen), optionally only the vouchers one user entered.
    /// </summary>
    public async Task<LedgerReport> CashBookAsync(ReportScope s, Guid? accountId, DateOnly from, DateOnly to, Guid? userId,
        CancellationToken ct = default)
        => await StatementAsync(s, await MoneyAccountsAsync(s, accountId, ct), from, to, null, userId, ct);

    /// <summary>Every posted voucher of the period with its entries, oldest first.</summary>
    public async Task<IReadOnlyList<DayBookRow>> DayBookAsync(ReportScope s, DateOnly from, DateOnly to, VoucherType? type,
        CancellationToken ct = default)
    {
        var q = Vouchers(s).Where(v => v.Date >= from && v.Date <= to);
        if (type is { } t) q = q.Where(v => v.Type == t);
        var vouchers = await q.Include(v => v.Entries).OrderBy(v => v.Date).ThenBy(v => v.CreatedAtUtc).ToListAsync(ct);
        var names = await AccountNamesAsync(ct);
        var parties = await PartyNamesAsync(vouchers.Where(v => v.PartyId != null).Select(v => v.PartyId!.Value), ct);
        return [.. vouchers.Select(v => new DayBookRow(v.Id, v.Date, v.Number, v.Type, v.Narration,
            v.PartyId is { } p ? parties.GetValueOrDefault(p) : null, v.Entries.Sum(e => e.Debit),
            [.. v.Entries.Select(e => new DayBookEntry(e.AccountId, names.GetValueOrDefault(e.AccountId, ""), e.Debit, e.Credit, e.Narration))]))];
    }

    /// <summary>
    /// Day-wise business summary: the voucher totals of each kind (a voucher's amount is its debit
    /// total) and the opening, inflow, outflow and closing of the cash ledger (or the ledger given).
    /// Only days with vouchers are listed.
    /// </summary>
    public async Task<IReadOnlyList<BusinessDay>> BusinessBookAsync(ReportScope s, Guid? accountId, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        var money = await MoneyAccountsAsync(s, accountId, ct);
        var vouchers = await Vouchers(s).Where(v => v.Date >= from && v.Date <= to).Include(v => v.Entries).ToListAsync(ct);
        var balance = await OpeningAsync(s, money, from, ct);
        var days = new List<BusinessDay>();
        foreach (var d in vouchers.GroupBy(v => v.Date).OrderBy(g => g.Key))
        {
            decimal Of(params VoucherType[] types) => d.Where(v => types.Contains(v.Type)).Sum(v => v.Entries.Sum(e => e.Debit));
            var moves = d.SelectMany(v => v.Entries).Where(e => money.Contains(e.AccountId)).ToList();
            decimal inflow = moves.Sum(e => e.Debit), outflow = moves.Sum(e => e.Credit);
            days.Add(new BusinessDay(d.Key, Of(VoucherType.Sales), Of(VoucherType.CreditNote), Of(VoucherType.Purchase),
                Of(VoucherType.DebitNote), Of(VoucherType.Receipt), Of(VoucherType.Payment), Of(VoucherType.Expense),
                Of(VoucherType.Income), balance, inflow, outflow, balance + inflow - outflow));
            balance += inflow - outflow;
        }
        return days;
    }

    // ──────────────────────────────────────────────── final accounts

    /// <summary>
    /// Group balances (the trial balance when no group is given): opening, period debit and credit
    /// and closing of every group under the chosen one, with its ledgers when asked. Rows with no
    /// opening and no movement are left out when <paramref name="hideZero"/> is set.
    /// </summary>
    public async Task<BalanceReport> GroupBalancesAsync(ReportScope s, DateOnly from, DateOnly to, Guid? groupId, bool ledgers,
        bool hideZero, CancellationToken ct = default)
    {
        var chart = await ChartAsync(s, from, to, ct);
        var roots = groupId is { } g ? chart.Groups.Where(x => x.Id == g).ToList() : chart.Children(null).ToList();
        var rows = new List<BalanceRow>();
        foreach (var r in roots) chart.Walk(r, 0, ledgers, hideZero, rows);
        var total = roots.Aggregate(new Bal(), (a, r) => a + chart.Total(r));
        var closings = roots.SelectMany(chart.Ledgers).Select(a => chart.Ledger(a).Closing).ToList();
        return new BalanceReport(rows, total.Opening, total.Debit, total.Credit, total.Closing,
            closings.Where(c => c > 0).Sum(), -closings.Where(c => c < 0).Sum());
    }

    /// <summary>
    /// Trading and profit &amp; loss account of the period. Groups marked as affecting gross profit
    /// (sales, purchase, direct expenses) go to the trading part with the opening and closing stock
    /// valued from the stock movements; the other income and expense groups go below gross profit.
    /// Amounts are the period movement: credit less debit for income, debit less credit for expense.
    /// </summary>
    public async Task<ProfitLossReport> ProfitLossAsync(ReportScope s, DateOnly from, DateOnly to, bool detailed,
        CancellationToken ct = default)
    {
        var chart = await ChartAsync(s, from, to, ct);
        var (openingStock, closingStock) = await StockValueAsync(s, from, to, ct);
        List<StatementLine> trading = [], indirect = [];
        decimal gross = closingStock - openingStock, net = 0;
        foreach (var root in chart.Children(null).Where(g => g.Nature is AccountNature.Income or AccountNature.Expense))
        {
            var amount = Amount(root.Nature, chart.Total(root), false);
            var signed = root.Nature == AccountNature.Income ? amount : -amount;
            if (root.AffectsGrossProfit) gross += signed; else net += signed;
            var rows = new List<BalanceRow>();
            chart.Walk(root, 0, detailed, true, rows);
            (root.AffectsGrossProfit ? trading : indirect).AddRange(rows.Select(r => Line(r, false)));
        }
        return new ProfitLossReport(trading, indirect, openingStock, closingStock, gross, gross + net);
    }

    /// <summary>
    /// Balance sheet as on a date: asset groups at their debit balance, liability and capital groups
    /// at their credit balance, the closing stock, the profit &amp; loss to date and the difference
    /// the opening balances and the opening stock leave, which makes both sides agree.
    /// </summary>
    public async Task<BalanceSheetReport> BalanceSheetAsync(ReportScope s, DateOnly asOn, bool detailed,
        CancellationToken ct = default)
    {
        var chart = await ChartAsync(s, DateOnly.MinValue, asOn, ct);
        var (openingStock, closingStock) = await StockValueAsync(s, DateOnly.MinValue, asOn, ct);
        List<StatementLine> assets = [], liabilities = [];
        decimal totalAssets = closingStock, totalLiabilities = 0, profit = closingStock - openingStock;
        foreach (var root in chart.Children(null))
        {
            var amount = Amount(root.Nature, chart.Total(root), true);
            if (root.Nature is AccountNature.Income or AccountNature.Expense) { profit += root.Nature == AccountNature.Income ? amount : -amount; continue; }
            var rows = new List<BalanceRow>();
            chart.Walk(root, 0, detailed, true, rows);
            if (root.Nature == AccountNature.Asset) { totalAssets += amount; assets.AddRange(rows.Select(r => Line(r, true))); }
            else { totalLiabilities += amount; liabilities.AddRange(rows.Select(r => Line(r, true))); }
        }
        var difference = chart.Accounts.Sum(a => a.OpeningBalance) + openingStock;
        return new BalanceSheetReport(liabilities, assets, closingStock, profit, difference,
            totalLiabilities + profit + difference, totalAssets);
    }

    /// <summary>
    /// Finance summary of the period: gross and net profit, the cash and bank balances and GST
    /// output, input and payable at the end of the period, and what parties owe and are owed then.
    /// </summary>
    public async Task<FinanceSummary> FinanceAsync(ReportScope s, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var pl = await ProfitLossAsync(s, from, to, false, ct);
        var chart = await ChartAsync(s, from, to, ct);
        decimal Closing(Func<Account, bool> which) => chart.Accounts.Where(which).Sum(a => chart.Ledger(a).Closing);
        var output = -Closing(a => a.System is SystemAccount.OutputCgst or SystemAccount.OutputSgst or SystemAccount.OutputIgst or SystemAccount.OutputCess);
        var input = Closing(a => a.System is SystemAccount.InputCgst or SystemAccount.InputSgst or SystemAccount.InputIgst or SystemAccount.InputCess);
        var receivable = (await OutstandingAsync(s, to, true, true, null, ct)).Sum(r => r.Balance);
        var payable = (await OutstandingAsync(s, to, false, true, null, ct)).Sum(r => r.Balance);
        return new FinanceSummary(
            pl.Trading.Where(l => l.Level == 0 && l.Nature == AccountNature.Income).Sum(l => l.Amount),
            pl.Trading.Where(l => l.Level == 0 && l.Nature == AccountNature.Expense).Sum(l => l.Amount),
            pl.OpeningStock, pl.ClosingStock, pl.GrossProfit,
            pl.Indirect.Where(l => l.Level == 0 && l.Nature == AccountNature.Income).Sum(l => l.Amount),
            pl.Indirect.Where(l => l.Level == 0 && l.Nature == AccountNature.Expense).Sum(l => l.Amount),
            pl.NetProfit, Closing(a => a.System == SystemAccount.Cash), Closing(a => a.IsBankOrCash && a.System != SystemAccount.Cash),
            receivable, payable, output, input, output - input);
    }

    // ──────────────────────────────────────────────── outstanding & settlement

    /// <summary>
    /// Receivable or payable bills as on a date: bills dated on or before it, less what was settled
    /// on or before it; only bills with a balance are listed. The party view folds them per party.
    /// </summary>
    public async Task<IReadOnlyList<OutstandingRow>> OutstandingAsync(ReportScope s, DateOnly asOn, bool receivable, bool partyView,
        Guid? partyId, CancellationToken ct = default)
    {
        var q = db.OpenBills.AsNoTracking().Where(b => b.CompanyId == s.CompanyId && (s.AllBranches || b.BranchId == s.BranchId)
            && b.IsReceivable == receivable && b.BillDate <= asOn);
        if (partyId is { } p) q = q.Where(b => b.PartyId == p);
        var bills = await q.ToListAsync(ct);
        var ids = bills.Select(b => b.Id).ToList();
        // Settled holds every allocation to date; the ones after the date are given back.
        var later = (await db.BillAllocations.AsNoTracking().Where(a => ids.Contains(a.OpenBillId) && a.Date > asOn)
            .Select(a => new { a.OpenBillId, a.Amount }).ToListAsync(ct))
            .GroupBy(a => a.OpenBillId).ToDictionary(g => g.Key, g => g.Sum(a => a.Amount));
        var partyIds = bills.Select(b => b.PartyId).Distinct().ToList();
        var parties = await db.Parties.AsNoTracking().Where(x => partyIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => new { x.Name, x.Mobile }, ct);
        var rows = bills.Select(b =>
        {
            var settled = b.Settled - later.GetValueOrDefault(b.Id);
            var party = parties.GetValueOrDefault(b.PartyId);
            return new OutstandingRow(b.PartyId, party?.Name ?? "", party?.Mobile, b.Id, b.BillNo, b.BillDate, b.DueDate,
                asOn.DayNumber - b.BillDate.DayNumber, 1, b.Amount, settled, b.Amount - settled);
        }).Where(r => r.Balance > 0).OrderBy(r => r.Party).ThenBy(r => r.BillDate).ToList();
        if (!partyView) return rows;
        return [.. rows.GroupBy(r => r.PartyId).Select(g => g.First() with
        {
            BillId = null, BillNo = null, BillDate = g.Min(r => r.BillDate), DueDate = g.Min(r => r.DueDate),
            Days = g.Max(r => r.Days), Bills = g.Count(), Amount = g.Sum(r => r.Amount), Settled = g.Sum(r => r.Settled),
            Balance = g.Sum(r => r.Balance),
        })];
    }

    /// <summary>
    /// Cashier settlement: per cashier, the posted sales and returns of the period, the money taken
    /// per tender (cash net of change; refunds on returns taken off), the credit given, and the
    /// shifts opened in the period with their float, expected and counted cash.
    /// </summary>
    public async Task<IReadOnlyList<SettlementRow>> SettlementAsync(ReportScope s, DateOnly from, DateOnly to, Guid? cashierId,
        CancellationToken ct = default)
    {
        var q = Sales(s, from, to, true);
        if (cashierId is { } c) q = q.Where(d => d.CashierId == c);
        var docs = await q.Include(d => d.Tenders).ToListAsync(ct);
        var start = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var end = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
        var sq = db.CashSessions.AsNoTracking().Where(x => x.CompanyId == s.CompanyId && (s.AllBranches || x.BranchId == s.BranchId)
            && x.OpenedAtUtc >= start && x.OpenedAtUtc < end);
        if (cashierId is { } c2) sq = sq.Where(x => x.CashierId == c2);
        var sessions = await sq.ToListAsync(ct);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.FullName.Length > 0 ? u.FullName : u.UserName, ct);
        return [.. docs.Select(d => d.CashierId).Concat(sessions.Select(x => x.CashierId)).Distinct().Select(id =>
        {
            var mine = docs.Where(d => d.CashierId == id).ToList();
            var sales = mine.Where(d => d.Kind == SalesKind.Sales).ToList();
            var returns = mine.Where(d => d.Kind == SalesKind.SalesReturn).ToList();
            var tenders = mine.SelectMany(d => d.Tenders.Select(t => new
            {
                t.Type,
                // The change comes off the bill's first cash tender only, so two cash tenders lose it once.
                Amount = (d.Kind == SalesKind.SalesReturn ? -1 : 1) * (t.Type == TenderType.Cash && t == d.Tenders.First(x => x.Type == TenderType.Cash) ? t.Amount - d.ChangeReturned : t.Amount),
            })).GroupBy(t => t.Type).OrderBy(g => g.Key.ToString())
              .Select(g => new TenderTotal(g.Key.ToString(), g.Sum(t => t.Amount), g.Count())).ToList();
            var shifts = sessions.Where(x => x.CashierId == id).ToList();
            return new SettlementRow(id, users.GetValueOrDefault(id, ""), sales.Count, sales.Sum(d => d.NetAmount),
                returns.Count, returns.Sum(d => d.NetAmount), sales.Sum(d => d.BalanceDue), tenders,
                tenders.Where(t => t.Type == nameof(TenderType.Cash)).Sum(t => t.Amount), shifts.Count,
                shifts.Sum(x => x.OpeningFloat), shifts.Sum(x => x.ExpectedCash), shifts.Sum(x => x.CountedCash),
                shifts.Sum(x => x.Difference));
        }).OrderBy(r => r.Cashier)];
    }

    // ──────────────────────────────────────────────── stock

    /// <summary>
    /// Stock on hand as on a date per item, or per item and batch: quantity from the movements,
    /// valued at the batch's landing cost (else the item's). belowMin keeps items under their
    /// minimum stock; expiringInDays keeps batches expiring within that many days of the date.
    /// Inactive items appear only while they hold stock.
    /// </summary>
    public async Task<IReadOnlyList<StockRow>> StockDetailsAsync(ReportScope s, DateOnly asOn, StockFilter filter, bool batchWise,
        bool belowMin, bool hideZero, int? expiringInDays, CancellationToken ct = default)
    {
        var items = await ItemsAsync(s, filter, ct);
        var ids = items.Keys.ToList();
        var moves = await Moves(s).Where(m => m.Date <= asOn && ids.Contains(m.ItemId))
            .Select(m => new { m.ItemId, m.BatchId, m.InQty, m.OutQty }).ToListAsync(ct);
        var onHand = moves.GroupBy(m => m.ItemId).ToDictionary(g => g.Key, g => g.Sum(m => m.InQty - m.OutQty));
        var byBatch = batchWise || expiringInDays is not null;
        var batches = byBatch
            ? await db.Batches.AsNoTracking().Where(b => ids.Contains(b.ItemId)).ToDictionaryAsync(b => b.Id, ct)
            : [];
        var keys = byBatch
            ? moves.GroupBy(m => (m.ItemId, m.BatchId)).Select(g => (g.Key.ItemId, g.Key.BatchId, Qty: g.Sum(m => m.InQty - m.OutQty)))
                .Concat(ids.Where(i => !onHand.ContainsKey(i)).Select(i => (ItemId: i, BatchId: (Guid?)null, Qty: 0m)))
            : ids.Select(i => (ItemId: i, BatchId: (Guid?)null, Qty: onHand.GetValueOrDefault(i)));
        var expiresBy = asOn.AddDays(expiringInDays ?? 0);
        return [.. keys.Select(k =>
        {
            var i = items[k.ItemId];
            var b = k.BatchId is { } bid ? batches.GetValueOrDefault(bid) : null;
            var cost = b is { LandingCost: > 0 } ? b.LandingCost : i.LandingCost;
            return new StockRow(i.Id, i.Code, i.Name, i.Category, i.Unit, b?.Id, b?.BatchNo, b?.ExpiryDate, k.Qty, i.MinStock,
                cost, GstCalculator.R2(k.Qty * cost), b is { Mrp: > 0 } ? b.Mrp : i.Mrp, b is { SalePrice: > 0 } ? b.SalePrice : i.SalePrice);
        })
        .Where(r => items[r.ItemId].IsActive || r.Qty != 0)
        .Where(r => !hideZero || r.Qty != 0)
        .Where(r => !belowMin || r.MinStock > 0 && onHand.GetValueOrDefault(r.ItemId) < r.MinStock)
        .Where(r => expiringInDays is null || r.ExpiryDate is { } e && e <= expiresBy)
        .OrderBy(r => r.Name).ThenBy(r => r.ExpiryDate)];
    }

    /// <summary>
    /// Stock summary of the period per item: opening (movements before the period and opening
    /// entries), inward, outward and closing, each with its quantity and value.
    /// </summary>
    public async Task<IReadOnlyList<StockSummaryRow>> StockSummaryAsync(ReportScope s, DateOnly from, DateOnly to, StockFilter filter,
        bool hideZero, CancellationToken ct = default)
    {
        var items = await ItemsAsync(s, filter, ct);
        var ids = items.Keys.ToList();
        var moves = (await Moves(s).Where(m => m.Date <= to && ids.Contains(m.ItemId))
            .Select(m => new { m.ItemId, m.Date, m.Type, m.InQty, m.OutQty, m.Value }).ToListAsync(ct))
            .ToLookup(m => m.ItemId);
        return [.. items.Values.Select(i =>
        {
            var all = moves[i.Id].ToList();
            var open = all.Where(m => m.Date < from || m.Type == MovementType.Opening).ToList();
            var period = all.Except(open).ToList();
            var ins = period.Where(m => m.InQty > 0).ToList();
            var outs = period.Where(m => m.OutQty > 0).ToList();
            return new StockSummaryRow(i.Id, i.Code, i.Name, i.Category, i.Unit,
                open.Sum(m => m.InQty - m.OutQty), open.Sum(m => Signed(m.InQty, m.OutQty, m.Value)),
                ins.Sum(m => m.InQty), ins.Sum(m => Math.Abs(m.Value)), outs.Sum(m => m.OutQty), outs.Sum(m => Math.Abs(m.Value)),
                all.Sum(m => m.InQty - m.OutQty), all.Sum(m => Signed(m.InQty, m.OutQty, m.Value)));
        })
        .Where(r => !hideZero || r.Opening != 0 || r.In != 0 || r.Out != 0)
        .OrderBy(r => r.Name)];
    }

    /// <summary>Stock-in or stock-out book: every inward (or outward) movement of the period, oldest first.</summary>
    public async Task<IReadOnlyList<MovementRow>> MovementsAsync(ReportScope s, DateOnly from, DateOnly to, bool inward, MovementType? type,
        StockFilter filter, CancellationToken ct = default)
    {
        var items = await ItemsAsync(s, filter, ct);
        var ids = items.Keys.ToList();
        var q = Moves(s).Where(m => m.Date >= from && m.Date <= to && ids.Contains(m.ItemId));
        if (type is { } t) q = q.Where(m => m.Type == t);
        var moves = (await q.OrderBy(m => m.Date).ThenBy(m => m.CreatedAtUtc).ToListAsync(ct))
            .Where(m => inward ? m.InQty > 0 : m.OutQty > 0).ToList();
        var batchIds = moves.Where(m => m.BatchId != null).Select(m => m.BatchId!.Value).Distinct().ToList();
        var batches = await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.BatchNo, ct);
        return [.. moves.Select(m => new MovementRow(m.Id, m.Date, m.Type, m.DocumentId, m.DocumentNumber, m.ItemId,
            items[m.ItemId].Code, items[m.ItemId].Name, m.BatchId, m.BatchId is { } b ? batches.GetValueOrDefault(b) : null,
            inward ? m.InQty : m.OutQty, m.UnitCost, Math.Abs(m.Value)))];
    }

    /// <summary>
    /// Purchase / lot tracking: each lot bought in the period with what became of it — sold (less
    /// sales returns), returned to the supplier and still in stock — from the movements of its
    /// batch; a line without a batch shows only what was bought. view "item" folds the lots of an
    /// item. q matches the item, lot, batch, supplier or bill number.
    /// </summary>
    public async Task<IReadOnlyList<TrackRow>> PurchaseTrackAsync(ReportScope s, DateOnly from, DateOnly to, string view, string? q,
        CancellationToken ct = default)
    {
        var docs = await Purchases(s, from, to, false).Include(d => d.Lines).ToListAsync(ct);
        var batchIds = docs.SelectMany(d => d.Lines).Where(l => l.BatchId != null).Select(l => l.BatchId!.Value).Distinct().ToList();
        var moves = (await Moves(s).Where(m => m.BatchId != null && batchIds.Contains(m.BatchId.Value))
            .Select(m => new { BatchId = m.BatchId!.Value, m.Type, m.InQty, m.OutQty }).ToListAsync(ct)).ToLookup(m => m.BatchId);
        var batches = await db.Batches.AsNoTracking().Where(b => batchIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, ct);
        bool Match(params string?[] texts) => string.IsNullOrWhiteSpace(q) || texts.Any(x => x?.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase) == true);
        var rows = docs.SelectMany(d => d.Lines.Select(l =>
        {
            var m = l.BatchId is { } b ? moves[b].ToList() : [];
            var batch = l.BatchId is { } b2 ? batches.GetValueOrDefault(b2) : null;
            return new TrackRow(d.Id, d.Number, d.Date, d.SupplierName, d.SupplierInvoiceNo, l.ItemId, l.ItemCode, l.ItemName,
                l.BatchId, batch?.BatchNo ?? l.BatchNo, l.LotBarcode, batch?.ExpiryDate ?? l.ExpiryDate, l.Qty + l.FreeQty,
                m.Where(x => x.Type is MovementType.Sale or MovementType.SaleReturn).Sum(x => x.OutQty - x.InQty),
                m.Where(x => x.Type == MovementType.PurchaseReturn).Sum(x => x.OutQty - x.InQty),
                m.Sum(x => x.InQty - x.OutQty), l.LandingCost, l.Mrp, l.SalePrice);
        })).Where(r => Match(r.Code, r.Name, r.LotBarcode, r.BatchNo, r.Supplier, r.Number, r.SupplierInvoiceNo))
           .OrderBy(r => r.Date).ThenBy(r => r.Number).ToList();
        if (!view.Equals("item", StringComparison.OrdinalIgnoreCase)) return rows;
        return [.. rows.GroupBy(r => r.ItemId).Select(g => g.First() with
        {
            BatchId = null, BatchNo = null, LotBarcode = null, ExpiryDate = null, Purchased = g.Sum(r => r.Purchased),
            Sold = g.Sum(r => r.Sold), Returned = g.Sum(r => r.Returned), Stock = g.Sum(r => r.Stock),
        }).OrderBy(r => r.Name)];
    }

    // ──────────────────────────────────────────────── trade

    /// <summary>
    /// Sales report of posted sales (and, when <paramref name="returns"/> is set, sales returns,
    /// signed negative), grouped by <paramref name="view"/>: bill (default), day, month, year,
    /// customer — from the bill totals — or item, category, salesman — from the lines. The line
    /// filters of <paramref name="filter"/> keep the lines that match on line views and the bills
    /// holding such a line on bill views.
    /// </summary>
    public async Task<IReadOnlyList<TradeRow>> SalesReportAsync(ReportScope s, DateOnly from, DateOnly to, string view, bool returns,
        Guid? customerId, Guid? cashierId, CancellationToken ct = default, TradeFilter? filter = null)
    {
        var q = Sales(s, from, to, returns);
        if (customerId is { } c) q = q.Where(d => d.CustomerId == c);
        if (cashierId is { } k) q = q.Where(d => d.CashierId == k);
        var docs = await q.Include(d => d.Lines).Include(d => d.Tenders).ToListAsync(ct);
        if (filter?.PayMode is { Length: > 0 } mode)
            docs = [.. docs.Where(d => d.Tenders.Any(t => t.Type.ToString().Equals(mode, StringComparison.OrdinalIgnoreCase)))];
        if (filter?.Status is { Length: > 0 } status)
        {
            var ids = docs.Select(d => d.Id).ToList();
            var refunded = (await db.SalesDocuments.AsNoTracking().Where(d => d.Kind == SalesKind.SalesReturn && d.Status == DocumentStatus.Posted
                && d.ReferenceDocumentId != null && ids.Contains(d.ReferenceDocumentId.Value)).Select(d => d.ReferenceDocumentId!.Value).ToListAsync(ct)).ToHashSet();
            docs = [.. docs.Where(d => refunded.Contains(d.Id) == status.Equals("Refunded", StringComparison.OrdinalIgnoreCase))];
        }
        var items = await ItemInfoAsync(docs.SelectMany(d => d.Lines).Select(l => l.ItemId), ct);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UserName, ct);
        var lines = docs.SelectMany(d => d.Lines.Where(l => LineMatches(filter, items, l.ItemId, l.ItemCode, l.ItemName)).Select(l =>
        {
            var sign = d.Kind == SalesKind.SalesReturn ? -1 : 1;
            var i = items.GetValueOrDefault(l.ItemId);
            return new Fact(d.Id, d.CustomerId, l.SalesmanId ?? d.SalesmanId, new TradeRow
            {
                Key = l.ItemId.ToString(), Name = l.ItemName, Sub = l.ItemCode, Category = i?.Category, Hsn = l.HsnCode,
                GstPercent = l.GstPercent, Date = d.Date, Qty = sign * l.Qty, Gross = sign * GstCalculator.R2(l.Qty * l.Price),
                Discount = sign * (l.DiscountAmount + l.BillDiscountShare), Taxable = sign * l.TaxableAmount,
                Cgst = sign * l.CgstAmount, Sgst = sign * l.SgstAmount, Igst = sign * l.IgstAmount, Cess = sign * l.CessAmount,
                Tax = sign * (l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount), Net = sign * l.NetAmount,
                Cost = sign * (l.TaxableAmount - l.Profit), Profit = sign * l.Profit,
            });
        })).ToList();
        var lineDocs = lines.Select(l => l.Doc).ToHashSet();
        var bills = docs.Where(d => filter?.HasLineFilter != true || lineDocs.Contains(d.Id)).Select(d =>
        {
            var sign = d.Kind == SalesKind.SalesReturn ? -1 : 1;
            return new Fact(d.Id, d.CustomerId, d.SalesmanId, new TradeRow
            {
                Key = d.Id.ToString(), Name = d.Number, Sub = d.CustomerMobile, DocumentId = d.Id, Number = d.Number, Date = d.Date,
                Kind = d.Kind.ToString(), Party = d.CustomerName, Mobile = d.CustomerMobile, Gstin = d.CustomerGstin,
                User = users.GetValueOrDefault(d.CashierId), Qty = sign * d.TotalQty, Gross = sign * d.GrossAmount,
                Discount = sign * (d.ItemDiscount + d.BillDiscount + d.LessAmount), Taxable = sign * d.TaxableAmount,
                Cgst = sign * d.CgstAmount, Sgst = sign * d.SgstAmount, Igst = sign * d.IgstAmount, Cess = sign * d.CessAmount,
                Tax = sign * (d.CgstAmount + d.SgstAmount + d.IgstAmount + d.CessAmount), RoundOff = sign * d.RoundOff,
                Net = sign * d.NetAmount, Cost = sign * (d.TaxableAmount - d.Profit), Profit = sign * d.Profit,
                Paid = sign * (d.PaidAmount - d.ChangeReturned), Due = sign * d.BalanceDue,
            });
        }).ToList();
        var salesmen = view.Equals("salesman", StringComparison.OrdinalIgnoreCase)
            ? await db.Employees.AsNoTracking().ToDictionaryAsync(e => e.Id, e => e.Name, ct) : [];
        return view.ToLowerInvariant() switch
        {
            "salesman" => Pivot(lines, f => f.Salesman?.ToString() ?? "", f => new TradeRow
            { Key = f.Salesman?.ToString() ?? "", Name = f.Salesman is { } m ? salesmen.GetValueOrDefault(m, "") : "No salesman" }),
            "customer" => Pivot(bills, f => f.Party?.ToString() ?? f.Row.Party ?? "", f => new TradeRow
            { Key = f.Party?.ToString() ?? "", Name = f.Row.Party ?? "Walk-in", Sub = f.Row.Mobile, Mobile = f.Row.Mobile, Gstin = f.Row.Gstin }),
            _ => TradeView(view, bills, lines),
        };
    }

    /// <summary>
    /// Purchase report of posted purchase bills (and returns, signed negative), grouped like the
    /// sales report: bill, day, month, year, supplier from the bill totals; item, category from the
    /// lines. A bill row's Number is the supplier's invoice number and Party its purchase mode
    /// (Purchase when paid in full, else Credit).
    /// </summary>
    public async Task<IReadOnlyList<TradeRow>> PurchaseReportAsync(ReportScope s, DateOnly from, DateOnly to, string view, bool returns,
        Guid? supplierId, CancellationToken ct = default, TradeFilter? filter = null)
    {
        var q = Purchases(s, from, to, returns);
        if (supplierId is { } p) q = q.Where(d => d.SupplierId == p);
        var docs = await q.Include(d => d.Lines).ToListAsync(ct);
        if (filter?.Status is { Length: > 0 } status)
        {
            var ids = docs.Select(d => d.Id).ToList();
            var refunded = (await db.PurchaseDocuments.AsNoTracking().Where(d => d.Kind == PurchaseKind.Return && d.Status == DocumentStatus.Posted
                && d.ReferenceDocumentId != null && ids.Contains(d.ReferenceDocumentId.Value)).Select(d => d.ReferenceDocumentId!.Value).ToListAsync(ct)).ToHashSet();
            docs = [.. docs.Where(d => refunded.Contains(d.Id) == status.Equals("Refunded", StringComparison.OrdinalIgnoreCase))];
        }
        var items = await ItemInfoAsync(docs.SelectMany(d => d.Lines).Select(l => l.ItemId), ct);
        var users = await db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UserName, ct);
        var lines = docs.SelectMany(d => d.Lines.Where(l => LineMatches(filter, items, l.ItemId, l.ItemCode, l.ItemName)).Select(l =>
        {
            var sign = d.Kind == PurchaseKind.Return ? -1 : 1;
            var tax = l.CgstAmount + l.SgstAmount + l.IgstAmount + l.CessAmount;
            return new Fact(d.Id, d.SupplierId, null, new TradeRow
            {
                Key = l.ItemId.ToString(), Name = l.ItemName, Sub = l.ItemCode, Category = items.GetValueOrDefault(l.ItemId)?.Category,
                Hsn = l.HsnCode, GstPercent = l.GstPercent, Date = d.Date, Qty = sign * (l.Qty + l.FreeQty),
                Gross = sign * GstCalculator.R2(l.Packs * l.PackRate), Discount = sign * (l.DiscountAmount + l.SpecialDiscount),
                Taxable = sign * l.TaxableAmount, Cgst = sign * l.CgstAmount, Sgst = sign * l.SgstAmount, Igst = sign * l.IgstAmount,
                Cess = sign * l.CessAmount, Tax = sign * tax, Net = sign * l.NetAmount,
            });
        })).ToList();
        var lineDocs = lines.Select(l => l.Doc).ToHashSet();
        var bills = docs.Where(d => filter?.HasLineFilter != true || lineDocs.Contains(d.Id)).Select(d =>
        {
            var sign = d.Kind == PurchaseKind.Return ? -1 : 1;
            var payable = d.NetAmount - d.SpecialDiscount;
            return new Fact(d.Id, d.SupplierId, null, new TradeRow
            {
                Key = d.Id.ToString(), Name = d.Number, Sub = d.SupplierName, DocumentId = d.Id, Number = d.SupplierInvoiceNo,
                Date = d.Date, Kind = d.Kind.ToString(), Party = d.PaidAmount >= payable ? "Purchase" : "Credit", Gstin = d.SupplierGstin,
                User = d.CreatedBy is { } u ? users.GetValueOrDefault(u) : null, Qty = sign * d.Lines.Sum(l => l.Qty + l.FreeQty),
                Gross = sign * d.GrossAmount, Discount = sign * (d.DiscountAmount + d.SpecialDiscount), Taxable = sign * d.TaxableAmount,
                Cgst = sign * d.CgstAmount, Sgst = sign * d.SgstAmount, Igst = sign * d.IgstAmount, Cess = sign * d.CessAmount,
                Tax = sign * (d.CgstAmount + d.SgstAmount + d.IgstAmount + d.CessAmount), RoundOff = sign * d.RoundOff,
                Net = sign * d.NetAmount, Paid = sign * d.PaidAmount, Due = sign * (payable - d.PaidAmount),
            });
        }).ToList();
        return view.Equals("supplier", StringComparison.OrdinalIgnoreCase)
            ? Pivot(bills, f => f.Party!.Value.ToString(), f => new TradeRow { Key = f.Party!.Value.ToString(), Name = f.Row.Sub ?? "", Gstin = f.Row.Gstin })
            : TradeView(view, bills, lines);
    }

    /// <summary>
    /// GST report of the period. GSTR-1: B2B invoices (customer with a GSTIN) per invoice and rate,
    /// B2C supplies per place of supply and rate, credit notes (sales returns) per note and rate,
    /// and the HSN summary of the lines (returns taken off). GSTR-3B: outward supplies, input tax
    /// credit (purchases from registered suppliers on tax invoices, returns taken off) and the net
    /// tax payable. Freight and loading count at their own rate.
    /// </summary>
    public async Task<GstReport> GstAsync(ReportScope s, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var docs = await Sales(s, from, to, true).Include(d => d.Lines).OrderBy(d => d.Date).ThenBy(d => d.Number).ToListAsync(ct);
        var slabs = docs.SelectMany(d => Slabs(d).Select(x => (Doc: d, x.Rate, x.Taxable, x.Cgst, x.Sgst, x.Igst, x.Cess))).ToList();
        GstRow Row(SalesDocument? d, string? pos, decimal rate, IEnumerable<(SalesDocument Doc, decimal Rate, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess)> g)
        {
            var list = g.ToList();
            return new GstRow(d?.Number, d?.Date, d?.CustomerGstin, d?.CustomerName, pos, rate, list.Sum(x => x.Taxable),
                list.Sum(x => x.Cgst), list.Sum(x => x.Sgst), list.Sum(x => x.Igst), list.Sum(x => x.Cess),
                d?.NetAmount ?? list.Sum(x => x.Taxable + x.Cgst + x.Sgst + x.Igst + x.Cess));
        }
        var sales = slabs.Where(x => x.Doc.Kind == SalesKind.Sales).ToList();
        var b2b = sales.Where(x => !string.IsNullOrWhiteSpace(x.Doc.CustomerGstin)).GroupBy(x => (x.Doc, x.Rate))
            .Select(g => Row(g.Key.Doc, g.Key.Doc.PlaceOfSupply, g.Key.Rate, g)).ToList();
        var b2c = sales.Where(x => string.IsNullOrWhiteSpace(x.Doc.CustomerGstin)).GroupBy(x => (x.Doc.PlaceOfSupply, x.Rate))
            .OrderBy(g => g.Key.PlaceOfSupply).ThenBy(g => g.Key.Rate).Select(g => Row(null, g.Key.PlaceOfSupply, g.Key.Rate, g)).ToList();
        var notes = slabs.Where(x => x.Doc.Kind == SalesKind.SalesReturn).GroupBy(x => (x.Doc, x.Rate))
            .Select(g => Row(g.Key.Doc, g.Key.Doc.PlaceOfSupply, g.Key.Rate, g)).ToList();
        var hsn = docs.SelectMany(d => d.Lines.Select(l => (d, l))).GroupBy(x => (Hsn: x.l.HsnCode ?? "", x.l.UnitCode, x.l.GstPercent))
            .OrderBy(g => g.Key.Hsn).ThenBy(g => g.Key.GstPercent).Select(g =>
            {
                decimal Sum(Func<SalesLine, decimal> v) => g.Sum(x => (x.d.Kind == SalesKind.SalesReturn ? -1 : 1) * v(x.l));
                return new HsnRow(g.Key.Hsn, g.Key.UnitCode, g.Key.GstPercent, Sum(l => l.Qty), Sum(l => l.TaxableAmount),
                    Sum(l => l.CgstAmount), Sum(l => l.SgstAmount), Sum(l => l.IgstAmount), Sum(l => l.CessAmount), Sum(l => l.NetAmount));
            }).ToList();

        TaxSplit Split<T>(IEnumerable<T> rows, Func<T, int> sign, Func<T, decimal> taxable, Func<T, decimal> cgst, Func<T, decimal> sgst,
            Func<T, decimal> igst, Func<T, decimal> cess)
        {
            var list = rows.ToList();
            return new TaxSplit(list.Sum(x => sign(x) * taxable(x)), list.Sum(x => sign(x) * cgst(x)), list.Sum(x => sign(x) * sgst(x)),
                list.Sum(x => sign(x) * igst(x)), list.Sum(x => sign(x) * cess(x)));
        }
        var outward = Split(docs, d => d.Kind == SalesKind.SalesReturn ? -1 : 1, d => d.TaxableAmount + d.ChargesAmount,
            d => d.CgstAmount, d => d.SgstAmount, d => d.IgstAmount, d => d.CessAmount);
        var purchases = await Purchases(s, from, to, true).Where(d => d.IsTaxInvoice && d.SupplierGstin != null && d.SupplierGstin != "").ToListAsync(ct);
        var itc = Split(purchases, d => d.Kind == PurchaseKind.Return ? -1 : 1, d => d.TaxableAmount + d.FreightAmount,
            d => d.CgstAmount, d => d.SgstAmount, d => d.IgstAmount, d => d.CessAmount);
        var payable = new TaxSplit(outward.Taxable - itc.Taxable, outward.Cgst - itc.Cgst, outward.Sgst - itc.Sgst,
            outward.Igst - itc.Igst, outward.Cess - itc.Cess);
        return new GstReport(b2b, b2c, notes, hsn, new Gstr3B(outward, itc, payable));
    }

    /// <summary>
    /// Movers of the period from the posted sales lines (returns taken off): the top items by net
    /// amount, the fast movers by quantity, and the slow movers — items in stock now that sold the
    /// least (nothing at all first).
    /// </summary>
    public async Task<(IReadOnlyList<MoverRow> Top, IReadOnlyList<MoverRow> Fast, IReadOnlyList<MoverRow> Slow)> MoversAsync(
        ReportScope s, DateOnly from, DateOnly to, int take, CancellationToken ct = default)
    {
        var sold = (await SalesLines(s, from, to).ToListAsync(ct))
            .GroupBy(x => x.ItemId).ToDictionary(g => g.Key, g => (Qty: g.Sum(x => x.Sign * x.Qty), Net: g.Sum(x => x.Sign * x.Net), Profit: g.Sum(x => x.Sign * x.Profit)));
        var stock = (await Moves(s).Select(m => new { m.ItemId, m.InQty, m.OutQty }).ToListAsync(ct))
            .GroupBy(m => m.ItemId).ToDictionary(g => g.Key, g => g.Sum(m => m.InQty - m.OutQty));
        var items = await db.Items.AsNoTracking().Where(i => i.CompanyId == s.CompanyId && i.IsActive)
            .Select(i => new { i.Id, i.Code, i.Name }).ToListAsync(ct);
        var rows = items.Select(i =>
        {
            var x = sold.GetValueOrDefault(i.Id);
            return new MoverRow(i.Id, i.Code, i.Name, x.Qty, x.Net, x.Profit, stock.GetValueOrDefault(i.Id));
        }).ToList();
        return ([.. rows.Where(r => sold.ContainsKey(r.ItemId)).OrderByDescending(r => r.Net).Take(take)],
                [.. rows.Where(r => sold.ContainsKey(r.ItemId)).OrderByDescending(r => r.Qty).Take(take)],
                [.. rows.Where(r => r.Stock > 0).OrderBy(r => r.Qty).ThenByDescending(r => r.Stock).Take(take)]);
    }

    // ──────────────────────────────────────────────── helpers

    private IQueryable<Voucher> Vouchers(ReportScope s) => db.Vouchers.AsNoTracking()
        .Where(v => v.CompanyId == s.CompanyId && v.Status == DocumentStatus.Posted && (s.AllBranches || v.BranchId == s.BranchId));

    private IQueryable<StockMovement> Moves(ReportScope s) => db.StockMovements.AsNoTracking()
        .Where(m => m.CompanyId == s.CompanyId && (s.AllBranches || m.BranchId == s.BranchId));

    /// <summary>Posted sales of the period, and sales returns when asked.</summary>
    private IQueryable<SalesDocument> Sales(ReportScope s, DateOnly from, DateOnly to, bool returns) => db.SalesDocuments.AsNoTracking()
        .Where(d => d.CompanyId == s.CompanyId && (s.AllBranches || d.BranchId == s.BranchId) && d.Date >= from && d.Date <= to
            && d.Status == DocumentStatus.Posted && (d.Kind == SalesKind.Sales || returns && d.Kind == SalesKind.SalesReturn));

    /// <summary>Posted purchase bills of the period, and purchase returns when asked.</summary>
    private IQueryable<PurchaseDocument> Purchases(ReportScope s, DateOnly from, DateOnly to, bool returns) => db.PurchaseDocuments.AsNoTracking()
        .Where(d => d.CompanyId == s.CompanyId && (s.AllBranches || d.BranchId == s.BranchId) && d.Date >= from && d.Date <= to
            && d.Status == DocumentStatus.Posted && (d.Kind == PurchaseKind.Bill || returns && d.Kind == PurchaseKind.Return));

    /// <summary>The lines of posted sales and returns of the period, signed by kind.</summary>
    private IQueryable<SoldLine> SalesLines(ReportScope s, DateOnly from, DateOnly to) =>
        from l in db.SalesLines.AsNoTracking()
        join d in Sales(s, @from, to, true) on l.DocumentId equals d.Id
        select new SoldLine(l.ItemId, d.Kind == SalesKind.SalesReturn ? -1 : 1, l.Qty, l.NetAmount, l.Profit);

    private async Task<LedgerReport> StatementAsync(ReportScope s, IReadOnlyList<Guid> ids, DateOnly from, DateOnly to,
        VoucherType? type, Guid? userId, CancellationToken ct)
    {
        var opening = await OpeningAsync(s, ids, from, ct);
        var q = from e in db.VoucherEntries.AsNoTracking()
                join v in Vouchers(s) on e.VoucherId equals v.Id
                where ids.Contains(e.AccountId) && v.Date >= @from && v.Date <= to
                select new { e, v };
        if (type is { } t) q = q.Where(x => x.v.Type == t);
        if (userId is { } u) q = q.Where(x => x.v.CreatedBy == u);
        var entries = await q.OrderBy(x => x.v.Date).ThenBy(x => x.v.CreatedAtUtc).ToListAsync(ct);
        var vids = entries.Select(x => x.v.Id).Distinct().ToList();
        var names = await AccountNamesAsync(ct);
        var others = (await db.VoucherEntries.AsNoTracking().Where(e => vids.Contains(e.VoucherId) && !ids.Contains(e.AccountId))
            .Select(e => new { e.VoucherId, e.AccountId }).ToListAsync(ct))
            .ToLookup(e => e.VoucherId, e => names.GetValueOrDefault(e.AccountId, ""));
        var balance = opening;
        var rows = entries.Select(x =>
        {
            balance += x.e.Debit - x.e.Credit;
            return new LedgerRow(x.v.Id, x.v.Date, x.v.Number, x.v.Type, string.Join(", ", others[x.v.Id].Distinct()),
                x.e.Narration ?? x.v.Narration, x.e.PaymentMode, x.e.InstrumentNo, x.e.Debit, x.e.Credit, balance);
        }).ToList();
        return new LedgerReport(opening, rows, rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), balance);
    }

    /// <summary>The ledgers' opening balances plus their entries before the date.</summary>
    private async Task<decimal> OpeningAsync(ReportScope s, IReadOnlyList<Guid> ids, DateOnly before, CancellationToken ct)
        => await db.Accounts.AsNoTracking().Where(a => ids.Contains(a.Id)).Select(a => a.OpeningBalance).SumExactAsync(db, ct)
         + await (from e in db.VoucherEntries.AsNoTracking()
                  join v in Vouchers(s) on e.VoucherId equals v.Id
                  where ids.Contains(e.AccountId) && v.Date < before
                  select e.Debit - e.Credit).SumExactAsync(db, ct);

    /// <summary>The chosen money ledger, or the cash ledger(s) when none is chosen.</summary>
    private async Task<List<Guid>> MoneyAccountsAsync(ReportScope s, Guid? accountId, CancellationToken ct)
        => accountId is { } id ? [id]
         : await db.Accounts.AsNoTracking().Where(a => a.CompanyId == s.CompanyId && a.System == SystemAccount.Cash).Select(a => a.Id).ToListAsync(ct);

    private Task<Dictionary<Guid, string>> AccountNamesAsync(CancellationToken ct)
        => db.Accounts.AsNoTracking().ToDictionaryAsync(a => a.Id, a => a.Name, ct);

    private Task<Dictionary<Guid, string>> PartyNamesAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        return db.Parties.AsNoTracking().Where(p => list.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
    }

    /// <summary>The chart of accounts with every ledger's balance for the period.</summary>
    private async Task<Chart> ChartAsync(ReportScope s, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var groups = await db.AccountGroups.AsNoTracking().Where(g => g.CompanyId == s.CompanyId).ToListAsync(ct);
        var accounts = await db.Accounts.AsNoTracking().Where(a => a.CompanyId == s.CompanyId).ToListAsync(ct);
        var entries = (await (from e in db.VoucherEntries.AsNoTracking()
                              join v in Vouchers(s) on e.VoucherId equals v.Id
                              where v.Date <= to
                              select new { e.AccountId, v.Date, e.Debit, e.Credit }).ToListAsync(ct)).ToLookup(e => e.AccountId);
        var balances = accounts.ToDictionary(a => a.Id, a =>
        {
            var mine = entries[a.Id].ToList();
            var before = mine.Where(e => e.Date < from).ToList();
            var period = mine.Where(e => e.Date >= from).ToList();
            return new Bal(a.OpeningBalance + before.Sum(e => e.Debit - e.Credit), period.Sum(e => e.Debit), period.Sum(e => e.Credit));
        });
        return new Chart(groups, accounts, balances);
    }

    /// <summary>
    /// Stock value from the movements: opening = movements before <paramref name="from"/> and
    /// opening entries up to <paramref name="to"/>; closing = every movement up to <paramref name="to"/>.
    /// </summary>
    private async Task<(decimal Opening, decimal Closing)> StockValueAsync(ReportScope s, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var moves = await Moves(s).Where(m => m.Date <= to).Select(m => new { m.Date, m.Type, m.InQty, m.OutQty, m.Value }).ToListAsync(ct);
        return (moves.Where(m => m.Date < from || m.Type == MovementType.Opening).Sum(m => Signed(m.InQty, m.OutQty, m.Value)),
                moves.Sum(m => Signed(m.InQty, m.OutQty, m.Value)));
    }

    /// <summary>A movement's value with the sign of its direction (a movement's Value is stored either way).</summary>
    private static decimal Signed(decimal inQty, decimal outQty, decimal value) => inQty >= outQty ? Math.Abs(value) : -Math.Abs(value);

    /// <summary>A balance row's amount on its statement side.</summary>
    private static decimal Amount(AccountNature nature, Bal b, bool closing) => nature switch
    {
        AccountNature.Asset or AccountNature.Expense => closing ? b.Closing : b.Debit - b.Credit,
        _ => closing ? -b.Closing : b.Credit - b.Debit,
    };

    private static StatementLine Line(BalanceRow r, bool closing)
        => new(r.Id, r.Name, r.IsGroup, r.Level, r.Nature, Amount(r.Nature, new Bal(r.Opening, r.Debit, r.Credit), closing));

    /// <summary>The items a stock report covers, with their category and unit names.</summary>
    private async Task<Dictionary<Guid, ItemInfo>> ItemsAsync(ReportScope s, StockFilter f, CancellationToken ct)
    {
        var q = db.Items.AsNoTracking().Where(i => i.CompanyId == s.CompanyId);
        if (f.CategoryId is { } c) q = q.Where(i => i.CategoryId == c);
        if (f.BrandId is { } b) q = q.Where(i => i.BrandId == b);
        if (f.ItemId is { } id) q = q.Where(i => i.Id == id);
        if (!string.IsNullOrWhiteSpace(f.Search)) q = q.WhereMatches(f.Search);
        return await Describe(q, ct);
    }

    private Task<Dictionary<Guid, ItemInfo>> ItemInfoAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        return Describe(db.Items.AsNoTracking().Where(i => list.Contains(i.Id)), ct);
    }

    private async Task<Dictionary<Guid, ItemInfo>> Describe(IQueryable<Item> items, CancellationToken ct)
    {
        var categories = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code, ct);
        return (await items.ToListAsync(ct)).ToDictionary(i => i.Id, i => new ItemInfo(i.Id, i.Code, i.Name,
            i.CategoryId is { } c ? categories.GetValueOrDefault(c) : null, i.CategoryId, i.BrandId, units.GetValueOrDefault(i.UnitId),
            i.MinStock, i.LandingCost, i.Mrp, i.SalePrice, i.IsActive));
    }

    /// <summary>Whether a line passes the line filters (SKU code or name, category, brand).</summary>
    private static bool LineMatches(TradeFilter? f, Dictionary<Guid, ItemInfo> items, Guid itemId, string code, string name)
    {
        if (f is null || !f.HasLineFilter) return true;
        var i = items.GetValueOrDefault(itemId);
        if (f.CategoryId is { } c && i?.CategoryId != c) return false;
        if (f.BrandId is { } b && i?.BrandId != b) return false;
        return string.IsNullOrWhiteSpace(f.Item) || code.Equals(f.Item.Trim(), StringComparison.OrdinalIgnoreCase)
            || name.Contains(f.Item.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The views the sales and purchase reports share.</summary>
    private static IReadOnlyList<TradeRow> TradeView(string view, List<Fact> bills, List<Fact> lines) => view.ToLowerInvariant() switch
    {
        "item" => Pivot(lines, f => f.Row.Key, f => new TradeRow { Key = f.Row.Key, Name = f.Row.Name, Sub = f.Row.Sub, Category = f.Row.Category, Hsn = f.Row.Hsn }),
        "category" => Pivot(lines, f => f.Row.Category ?? "", f => new TradeRow { Key = f.Row.Category ?? "", Name = f.Row.Category ?? "Ungrouped" }),
        "day" => Pivot(bills, f => $"{f.Row.Date:yyyy-MM-dd}", f => new TradeRow { Key = $"{f.Row.Date:yyyy-MM-dd}", Name = $"{f.Row.Date:dd-MM-yyyy}", Date = f.Row.Date }),
        "month" => Pivot(bills, f => $"{f.Row.Date:yyyy-MM}", f => new TradeRow { Key = $"{f.Row.Date:yyyy-MM}", Name = $"{f.Row.Date:MMM yyyy}", Date = f.Row.Date!.Value.AddDays(1 - f.Row.Date.Value.Day) }),
        "year" => Pivot(bills, f => $"{f.Row.Date:yyyy}", f => new TradeRow { Key = $"{f.Row.Date:yyyy}", Name = $"{f.Row.Date:yyyy}", Date = new DateOnly(f.Row.Date!.Value.Year, 1, 1) }),
        _ => Pivot(bills, f => f.Row.Key, f => f.Row with { }),
    };

    /// <summary>
    /// Groups the facts by key: each group takes its labels from head(first fact), sums the
    /// measures and counts each bill once. Date keys sort by date, the others by name.
    /// </summary>
    private static IReadOnlyList<TradeRow> Pivot(List<Fact> facts, Func<Fact, string> key, Func<Fact, TradeRow> head)
    {
        var rows = facts.GroupBy(key).Select(g =>
        {
            var r = head(g.First()) with
            {
                Bills = g.Select(f => f.Doc).Distinct().Count(),
                Qty = g.Sum(f => f.Row.Qty), Gross = g.Sum(f => f.Row.Gross), Discount = g.Sum(f => f.Row.Discount),
                Taxable = g.Sum(f => f.Row.Taxable), Cgst = g.Sum(f => f.Row.Cgst), Sgst = g.Sum(f => f.Row.Sgst),
                Igst = g.Sum(f => f.Row.Igst), Cess = g.Sum(f => f.Row.Cess), Tax = g.Sum(f => f.Row.Tax),
                RoundOff = g.Sum(f => f.Row.RoundOff), Net = g.Sum(f => f.Row.Net), Cost = g.Sum(f => f.Row.Cost),
                Profit = g.Sum(f => f.Row.Profit), Paid = g.Sum(f => f.Row.Paid), Due = g.Sum(f => f.Row.Due),
            };
            return r with { ProfitPercent = r.Taxable == 0 ? 0 : Math.Round(r.Profit * 100 / r.Taxable, 2, MidpointRounding.AwayFromZero) };
        });
        return [.. rows.OrderBy(r => r.Date).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>A bill's taxable value and tax per GST rate: its lines, then freight and loading at their own rate.</summary>
    private static IEnumerable<(decimal Rate, decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess)> Slabs(SalesDocument d)
    {
        foreach (var g in d.Lines.GroupBy(l => l.GstPercent))
            yield return (g.Key, g.Sum(l => l.TaxableAmount), g.Sum(l => l.CgstAmount), g.Sum(l => l.SgstAmount), g.Sum(l => l.IgstAmount), g.Sum(l => l.CessAmount));
        foreach (var c in new[] { d.Freight, d.Loading }.Where(c => c.Amount != 0))
        {
            var (cgst, sgst, igst) = GstCalculator.Split(c.GstAmount, d.IsInterState);
            yield return (c.GstPercent, c.Amount, cgst, sgst, igst, 0);
        }
    }

    /// <summary>One bill or line of a trade report, with the party and salesman it groups under.</summary>
    private sealed record Fact(Guid Doc, Guid? Party, Guid? Salesman, TradeRow Row);

    private sealed record ItemInfo(Guid Id, string Code, string Name, string? Category, Guid? CategoryId, Guid? BrandId, string? Unit,
        decimal MinStock, decimal LandingCost, decimal Mrp, decimal SalePrice, bool IsActive);

    private sealed record SoldLine(Guid ItemId, int Sign, decimal Qty, decimal Net, decimal Profit);

    /// <summary>Opening, period debit and credit of a ledger or group; Closing is opening + debit − credit.</summary>
    private readonly record struct Bal(decimal Opening, decimal Debit, decimal Credit)
    {
        public decimal Closing => Opening + Debit - Credit;
        public bool IsZero => Opening == 0 && Debit == 0 && Credit == 0;
        public static Bal operator +(Bal a, Bal b) => new(a.Opening + b.Opening, a.Debit + b.Debit, a.Credit + b.Credit);
    }

    /// <summary>The group tree with every ledger's balance; group totals are their ledgers' and sub-groups' sums.</summary>
    private sealed class Chart(List<AccountGroup> groups, List<Account> accounts, Dictionary<Guid, Bal> balances)
    {
        private readonly Dictionary<Guid, Bal> _totals = [];
        public List<AccountGroup> Groups => groups;
        public List<Account> Accounts => accounts;

        /// <summary>Sub-groups in print order; with null, the top-level groups (also those whose parent is gone).</summary>
        public IEnumerable<AccountGroup> Children(Guid? parent) => groups
            .Where(g => parent is null ? g.ParentId is null || groups.All(p => p.Id != g.ParentId) : g.ParentId == parent)
            .OrderBy(g => g.PrintOrder).ThenBy(g => g.Name);

        public Bal Ledger(Account a) => balances.GetValueOrDefault(a.Id);

        /// <summary>The ledgers of a group and of all its sub-groups.</summary>
        public IEnumerable<Account> Ledgers(AccountGroup g)
            => accounts.Where(a => a.GroupId == g.Id).Concat(Children(g.Id).SelectMany(Ledgers));

        public Bal Total(AccountGroup g)
        {
            if (_totals.TryGetValue(g.Id, out var t)) return t;
            return _totals[g.Id] = Ledgers(g).Aggregate(new Bal(), (sum, a) => sum + Ledger(a));
        }

        /// <summary>Adds the group's row, its sub-groups and (when asked) its ledgers, depth first.</summary>
        public void Walk(AccountGroup g, int level, bool ledgers, bool hideZero, List<BalanceRow> rows)
        {
            var b = Total(g);
            if (hideZero && b.IsZero) return;
            rows.Add(new BalanceRow(g.Id, g.ParentId, g.Name, true, level, g.Nature, b.Opening, b.Debit, b.Credit, b.Closing));
            foreach (var c in Children(g.Id)) Walk(c, level + 1, ledgers, hideZero, rows);
            if (!ledgers) return;
            foreach (var a in accounts.Where(a => a.GroupId == g.Id).OrderBy(a => a.Name))
            {
                var lb = Ledger(a);
                if (hideZero && lb.IsZero) continue;
                rows.Add(new BalanceRow(a.Id, g.Id, a.Name, false, level + 1, g.Nature, lb.Opening, lb.Debit, lb.Credit, lb.Closing));
            }
        }
    }
}

/// <summary>A ledger statement: the balance brought forward, the period's entries and the closing balance (debit positive).</summary>
public sealed record LedgerReport(decimal Opening, IReadOnlyList<LedgerRow> Rows, decimal Debit, decimal Credit, decimal Closing);

/// <summary>One entry of a statement; Particulars names the voucher's other ledgers, Balance runs after this entry.</summary>
public sealed record LedgerRow(Guid VoucherId, DateOnly Date, string Number, VoucherType Type, string Particulars, string? Narration,
    string? PaymentMode, string? InstrumentNo, decimal Debit, decimal Credit, decimal Balance);

/// <summary>A voucher of the day book; Amount is its debit total.</summary>
public sealed record DayBookRow(Guid Id, DateOnly Date, string Number, VoucherType Type, string? Narration, string? Party, decimal Amount,
    IReadOnlyList<DayBookEntry> Entries);

public sealed record DayBookEntry(Guid AccountId, string Account, decimal Debit, decimal Credit, string? Narration);

/// <summary>One day of the business book: voucher totals by kind and the money ledger's movement.</summary>
public sealed record BusinessDay(DateOnly Date, decimal Sales, decimal SalesReturns, decimal Purchases, decimal PurchaseReturns,
    decimal Receipts, decimal Payments, decimal Expenses, decimal Incomes, decimal Opening, decimal In, decimal Out, decimal Closing);

/// <summary>A group (IsGroup) or ledger row of group balances; Closing is signed, debit positive.</summary>
public sealed record BalanceRow(Guid Id, Guid? ParentId, string Name, bool IsGroup, int Level, AccountNature Nature,
    decimal Opening, decimal Debit, decimal Credit, decimal Closing);

/// <summary>
/// Group balances with the totals of the groups shown; ClosingDebit and ClosingCredit add up the
/// ledgers' debit and credit closing balances, which agree on a trial balance.
/// </summary>
public sealed record BalanceReport(IReadOnlyList<BalanceRow> Rows, decimal Opening, decimal Debit, decimal Credit, decimal Closing,
    decimal ClosingDebit, decimal ClosingCredit);

/// <summary>A group or ledger line of a statement, at its amount on the statement's side.</summary>
public sealed record StatementLine(Guid Id, string Name, bool IsGroup, int Level, AccountNature Nature, decimal Amount);

public sealed record ProfitLossReport(IReadOnlyList<StatementLine> Trading, IReadOnlyList<StatementLine> Indirect,
    decimal OpeningStock, decimal ClosingStock, decimal GrossProfit, decimal NetProfit);

/// <summary>
/// OpeningDifference is what the opening balances and the opening stock leave unmatched; it sits on
/// the liabilities side, so TotalLiabilities equals TotalAssets.
/// </summary>
public sealed record BalanceSheetReport(IReadOnlyList<StatementLine> Liabilities, IReadOnlyList<StatementLine> Assets,
    decimal ClosingStock, decimal ProfitLoss, decimal OpeningDifference, decimal TotalLiabilities, decimal TotalAssets);

public sealed record FinanceSummary(decimal TradingIncome, decimal TradingExpense, decimal OpeningStock, decimal ClosingStock,
    decimal GrossProfit, decimal IndirectIncome, decimal IndirectExpense, decimal NetProfit, decimal Cash, decimal Bank,
    decimal Receivable, decimal Payable, decimal OutputTax, decimal InputTax, decimal TaxPayable);

/// <summary>An open bill, or (Bills &gt; 1 possible) a party's bills folded, as on the report date.</summary>
public sealed record OutstandingRow(Guid PartyId, string Party, string? Mobile, Guid? BillId, string? BillNo, DateOnly? BillDate,
    DateOnly? DueDate, int Days, int Bills, decimal Amount, decimal Settled, decimal Balance);

public sealed record SettlementRow(Guid CashierId, string Cashier, int Bills, decimal Sales, int Returns, decimal ReturnsTotal,
    decimal Credit, IReadOnlyList<TenderTotal> Tenders, decimal Cash, int Sessions, decimal OpeningFloat, decimal ExpectedCash,
    decimal CountedCash, decimal Difference);

public sealed record StockRow(Guid ItemId, string Code, string Name, string? Category, string? Unit, Guid? BatchId, string? BatchNo,
    DateOnly? ExpiryDate, decimal Qty, decimal MinStock, decimal Cost, decimal Value, decimal Mrp, decimal SalePrice);

public sealed record StockSummaryRow(Guid ItemId, string Code, string Name, string? Category, string? Unit, decimal Opening,
    decimal OpeningValue, decimal In, decimal InValue, decimal Out, decimal OutValue, decimal Closing, decimal ClosingValue);

public sealed record MovementRow(Guid Id, DateOnly Date, MovementType Type, Guid? DocumentId, string? DocumentNumber, Guid ItemId,
    string Code, string Name, Guid? BatchId, string? BatchNo, decimal Qty, decimal UnitCost, decimal Value);

public sealed record TrackRow(Guid DocumentId, string Number, DateOnly Date, string Supplier, string? SupplierInvoiceNo, Guid ItemId,
    string Code, string Name, Guid? BatchId, string? BatchNo, string? LotBarcode, DateOnly? ExpiryDate, decimal Purchased,
    decimal Sold, decimal Returned, decimal Stock, decimal LandingCost, decimal Mrp, decimal SalePrice);

/// <summary>A GSTR-1 row: an invoice or note at one rate (Number set), or B2C supplies of a place and rate.</summary>
public sealed record GstRow(string? Number, DateOnly? Date, string? Gstin, string? Party, string? PlaceOfSupply, decimal Rate,
    decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess, decimal Value);

public sealed record HsnRow(string Hsn, string Unit, decimal Rate, decimal Qty, decimal Taxable, decimal Cgst, decimal Sgst,
    decimal Igst, decimal Cess, decimal Value);

public sealed record TaxSplit(decimal Taxable, decimal Cgst, decimal Sgst, decimal Igst, decimal Cess);

public sealed record Gstr3B(TaxSplit Outward, TaxSplit InputCredit, TaxSplit Payable);

public sealed record GstReport(IReadOnlyList<GstRow> B2b, IReadOnlyList<GstRow> B2c, IReadOnlyList<GstRow> CreditNotes,
    IReadOnlyList<HsnRow> Hsn, Gstr3B Gstr3B);

public sealed record MoverRow(Guid ItemId, string Code, string Name, decimal Qty, decimal Net, decimal Profit, decimal Stock);
