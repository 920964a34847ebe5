/*
 * Serves read endpoints for vouchers, ledger listings, account balances, open bills, parties and
 * the payment-mode bank map, plus a read and write pair for bank reconciliation. Voucher endpoints
 * first check the caller's role permissions per voucher type through AllowedFor. They then load
 * vouchers with their entries and resolve account names from a company-wide account map, so bank
 * or cash legs can be told apart from tax, discount and counter legs. Summary turns each voucher
 * into an anonymous row, and PageSummaries reads those rows back by property name through Get to
 * build counts and money totals. Balances and bills come from the posting service, while
 * reconciliation reads and writes ClearedOn on individual voucher entries.
 */
using System.Security.Claims;
using BririVex.Api.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

public sealed partial class AccountsController : ControllerBase
{
    // ---- shared: status + money aggregates + optional page slice ----
    private static PageResult<object> PageSummaries(List<object> rows, int? page, int? size, string? sort, bool desc)
    {
        // Rows are anonymous objects, so status is read by reflection. A row with no status
        // property gives null, which is not "Cancelled", so that row counts as live.
        var live = rows.Where(r => Get(r, "status") != "Cancelled").ToList();
        var totals = Paging.SumOf(live, "amount", "tax", "discount");
        // Missing keys count as zero through GetValueOrDefault. For example, amount 1180 and tax
        // 180 give net 1000.
        totals["net"] = totals.GetValueOrDefault("amount") - totals.GetValueOrDefault("tax");
        // The type strings come from Summary rows. Contra, Journal, Expense and Income amounts add
        // to the amount total but to neither receipt nor payment.
        totals["receipt"] = Paging.SumOf(live.Where(r => Get(r, "type") == "Receipt"), "amount").GetValueOrDefault("amount");
        totals["payment"] = Paging.SumOf(live.Where(r => Get(r, "type") == "Payment"), "amount").GetValueOrDefault("amount");
        // The page slice covers every row, cancelled ones included, while totals cover live rows
        // only. The live and cancelled counts always add up to rows.Count.
        return Paging.ToPage(rows, page, size, sort, desc,
            new() { ["live"] = live.Count, ["cancelled"] = rows.Count - live.Count },
            totals);
    }

    /// <summary>
    /// The permission check runs after the lookup, so an unknown id gives 404 and a known id
    /// without view rights gives 403.
    /// </summary>
    [HttpGet("vouchers/{id:guid}")]
    public async Task<IActionResult> Voucher(Guid id)
    {
        var v = await _db.Vouchers.AsNoTracking()
            .Include(x => x.Entries)
            .FirstOrDefaultAsync(x => x.Id == id);
        if (v is null) return NotFound(new { error = "Voucher not found." });
        if (!await AllowedFor(v.Type, PermissionAction.View)) return Forbid();
        v.Entries = Originals(v); // a cancelled voucher's figures leave out its reversal entries

        var accountIds = v.Entries.Select(e => e.AccountId).ToList();
        // Query filters are bypassed, but the company check keeps the lookup inside the caller's
        // company. Entries whose account is not found get a null name and never count as bank or
        // cash.
        var names = await _db.Accounts.IgnoreQueryFilters().AsNoTracking()
            .Where(a => a.CompanyId == Company && accountIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => new AccInfo(a.Name, a.IsBankOrCash, a.System, ""));
        // The party query runs only when the voucher has a party; otherwise the name stays null.
        var partyName = v.PartyId is null ? null
            : await _db.Parties.AsNoTracking().Where(p => p.Id == v.PartyId).Select(p => p.Name).FirstOrDefaultAsync();

        decimal tax = 0; // tax lives on expense/income vouchers only, on the debit side
        if (v.Type is VoucherType.Expense or VoucherType.Income)
        {
            // Tax is the sum of debits on the GST ledgers, and every other voucher type
            // reports 0. For example, an input tax debit of 180 gives tax 180.
            tax = v.Entries.Where(e => names.GetValueOrDefault(e.AccountId)?.IsTax == true
                                    && e.Debit > 0)
                           .Sum(e => e.Debit);
        }
        // Discount is credit minus debit on the discount ledgers for every voucher type. A credit
        // of 50 gives 50, and a debit of 50 gives -50.
        var discount = v.Entries.Where(e => names.GetValueOrDefault(e.AccountId)?.IsDiscount == true).Sum(e => e.Credit - e.Debit);

        // The first bank or cash entry in entry order supplies the account line and the instrument
        // fields. With no such entry, both stay null.
        var bankLeg = v.Entries.FirstOrDefault(e => names.TryGetValue(e.AccountId, out var n) && n.IsBankOrCash);
        // For expense and income vouchers the total leaves out the tax legs. For example, expense
        // debit 1000, input tax debit 180 and bank credit 1180 give total 1000. For other types
        // every debit entry counts.
        var entries = v.Type is VoucherType.Expense or VoucherType.Income
            ? v.Entries.Where(e => names.GetValueOrDefault(e.AccountId)?.IsTax != true
                                && e.Debit > 0).ToList()
            : v.Entries.Where(e => e.Debit > 0).ToList();
        var total = entries.Sum(e => e.Debit);
        // With no bank leg the key becomes Guid.Empty, which yields null unless some account
        // carries that id.
        var accountLine = names.GetValueOrDefault(bankLeg?.AccountId ?? Guid.Empty)?.Name;
        // The returned entries are the counter legs: every entry that is not on a bank or cash
        // account, whichever side the bank leg sits on.
        var counterEntries =
            v.Entries.Where(e => names.GetValueOrDefault(e.AccountId)?.IsBankOrCash != true).ToList();
        return Ok(new
        {
            id = v.Id,
            number = v.Number,
            date = v.Date,
            type = v.Type.ToString(),
            status = v.Status.ToString(),
            account = accountLine,
            partyId = v.PartyId,
            party = partyName,
            paymentMode = bankLeg?.PaymentMode,
            instrumentNo = bankLeg?.InstrumentNo,
            instrumentDate = bankLeg?.InstrumentDate,
            reference = v.Reference,
            narration = v.Narration,
            remarks = v.Remarks,
            invoiceRef = v.Reference,
            cancelReason = v.CancelReason,
            total,
            tax,
            discount,
            entries = counterEntries.Select(e => new
            {
                e.Id,
                e.AccountId,
                account = names.GetValueOrDefault(e.AccountId)?.Name,
                debit = e.Debit,
                credit = e.Credit,
                e.Narration,
            }),
        });
    }

    /// <summary>
    /// The kind is matched case-insensitively. "all" or any unknown kind means every manual
    /// voucher type.
    /// </summary>
    [HttpGet("ledgers")]
    public async Task<IActionResult> Ledgers([FromQuery] string kind = "all")
    {
        var wanted = kind.ToLowerInvariant() switch
        {
            "expense" => [VoucherType.Expense],
            "income" => [VoucherType.Income],
            "contra" => [VoucherType.Contra],
            "journal" => [VoucherType.Journal],
            _ => VoucherPostingService.ManualTypes,
        };
        // No permission for ANY of the requested types → 403, not "no rows".
        var granted = new List<VoucherType>();
        // Each type is checked separately, so a partial grant narrows the result instead of
        // failing. For example, a caller holding only accounts.voucher sees just Receipt and
        // Payment rows.
        foreach (var t in wanted)
            if (await AllowedFor(t, PermissionAction.View)) granted.Add(t);
        if (granted.Count == 0) return Forbid();

        // Every matching voucher is loaded with its entries, newest first with ties broken by
        // number descending. No page slice is applied: the page size below is the row count.
        var vouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.Entries)
            .Where(v => granted.Contains(v.Type))
            .OrderByDescending(v => v.Date).ThenByDescending(v => v.Number)
            .ToListAsync();

        // Categories and users are loaded whole so Summary can resolve names by id without further
        // queries.
        var names = await AccountInfoAsync();
        var cats = await _db.Lookups.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Name);
        var users = await _db.Users.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UserName);

        var rows = vouchers.Select(v => Summary(v, names, cats, users)).ToList();
        // Cancelled rows still appear but must not add to money totals.
        return Ok(PageSummaries(rows, null, rows.Count, null, false));
    }

    /// <summary>Account running balance. Dr-positive.</summary>
    [HttpGet("balance")]
    public async Task<IActionResult> Balance([FromQuery] Guid accountId, [FromQuery] DateOnly? asOf)
    {
        // A PostingException from BalanceAsync becomes a 404 carrying its message. Other
        // exceptions propagate.
        try
        {
            var (op, debit, credit, balance) = await _posting.BalanceAsync(accountId, asOf);
            // A balance of exactly zero reports side "Dr".
            return Ok(new { accountId, asOf, opening = op, debit, credit, balance, side = balance >= 0 ? "Dr" : "Cr" });
        }
        catch (PostingException ex) { return NotFound(new { error = ex.Message }); }
    }

    /// <summary>
    /// Bills for Receipt/Payment. IsReceivable = this settles a CUSTOMER (credits it).
    /// </summary>
    [HttpGet("open-bills")]
    public async Task<IActionResult> OpenBills([FromQuery] Guid partyId, [FromQuery] bool? receivable,
        [FromQuery] Guid? editingVoucherId)
    {
        // The party is loaded first, so an unknown id returns 404 before any posting call.
        var p = await _db.Parties.AsNoTracking().FirstOrDefaultAsync(x => x.Id == partyId);
        if (p is null) return NotFound(new { error = "Party not found." });

        var bills = await _posting.OpenBillsAsync(partyId, receivable, releaseVoucherId: editingVoucherId);
        // Whole-ledger closing balance, so the UI can show balance-before + bills-total
        // = balance-after.
        var (_, _, _, closing) = await _posting.BalanceAsync(p.LedgerId);
        // Receivable and payable sum the Balance of the bills on each side. For example, a
        // receivable bill of 300 and a payable bill of 100 give 300 and 100, reported apart from
        // ledgerBalance.
        return Ok(new
        {
            party = new { p.Id, p.Name, p.Mobile, type = p.Type.ToString(), p.LedgerId, p.CreditLimit, p.CreditDays },
            bills,
            receivable = bills.Where(b => b.IsReceivable).Sum(b => b.Balance),
            payable = bills.Where(b => !b.IsReceivable).Sum(b => b.Balance),
            ledgerBalance = closing,
        });
    }

    /// <summary>Customers for Sale; vendors for Purchase. No filter hides none.</summary>
    [HttpGet("parties")]
    public async Task<IActionResult> Parties([FromQuery] string? type = "Customer", [FromQuery] bool pendingOnly = false,
        [FromQuery] Guid? id = null)
    {
        var query = _db.Parties.AsNoTracking();
        // Omitting type filters to customers through the default value. A blank value, "All" or an
        // unparseable value leaves the query unfiltered, and parsing ignores case.
        if (!string.IsNullOrWhiteSpace(type) && type != "All" && Enum.TryParse<PartyType>(type, true, out var wanted))
            query = query.Where(p => p.Type == wanted);

        // pendingOnly: only parties with an outstanding balance.
        if (pendingOnly)
        {
            // A bill qualifies only while some of it is still outstanding.
            var ownParties = query.Where(p => _db.OpenBills.Any(b => b.PartyId == p.Id && b.Amount != b.Settled));

            // A party's own ledger can carry an opening balance with no bills against it.
            var withOpening = (await _posting.LedgersWithBalanceAsync(query.Select(p => p.LedgerId))).ToList();

            // withOpening is materialized so Contains can translate to an IN list. Union drops
            // parties that appear in both sets.
            query = ownParties.Union(query.Where(p => withOpening.Contains(p.LedgerId)));
        }

        // One row, by id.
        if (id is not null) query = query.Where(p => p.Id == id);

        // Receivable bills add their remaining amount and payable bills subtract it; with no bills
        // the nullable sum is null and the opening debit minus credit is used instead. For
        // example, 500 receivable and 200 payable give 300, and no bills with an opening credit of
        // 150 give -150. Opening amounts are not added when bills exist.
        var parties = await query.OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id,
                p.Name,
                p.Mobile,
                partyRef = p.Code,
                type = p.Type.ToString(),
                p.CreditLimit,
                p.CreditDays,
                closingBalance = _db.OpenBills.Where(b => b.PartyId == p.Id).Sum(b => (decimal?)(b.IsReceivable ? b.Amount - b.Settled : b.Settled - b.Amount))
                    ?? _db.Accounts.Where(a => a.Id == p.LedgerId).Select(a => a.OpeningBalance).FirstOrDefault(),
                // The party's ledger and its balance, Dr-positive: the opening plus the entries of
                // posted vouchers.
                p.LedgerId,
                balance = _db.Accounts.Where(a => a.Id == p.LedgerId).Select(a => a.OpeningBalance).FirstOrDefault()
                    + _db.VoucherEntries.Where(e => e.AccountId == p.LedgerId && _db.Vouchers.Any(v => v.Id == e.VoucherId && v.Status == DocumentStatus.Posted)).Sum(e => e.Debit - e.Credit),
            })
            .ToListAsync();
        // The id filter is applied after pendingOnly, so with pendingOnly set, a party without a
        // balance returns an empty list.
        return Ok(parties);
    }

    [HttpGet("paymode-banks")]
    public async Task<IActionResult> PayModeBanks([FromServices] SettingsService settings)
    {
        // Each non-cash mode maps to the account id stored in settings for this company and
        // branch. A missing setting or one that is not a Guid becomes null.
        var res = new Dictionary<string, Guid?>();
        foreach (var mode in new[] { "Card", "Upi", "Wallet", "Cheque", "BankTransfer" })
        {
            var id = await settings.GetAsync(Company, SettingsService.Keys.PayModeBank(mode), Branch);
            res[mode] = Guid.TryParse(id, out var g) ? g : null;
        }
        // Cash is resolved from the account marked with the Cash system value rather than from
        // settings. No match gives the default Guid, which is reported as null.
        var cash = await _db.Accounts.AsNoTracking().Where(a => a.System == SystemAccount.Cash).Select(a => a.Id).FirstOrDefaultAsync();
        res["Cash"] = cash == default ? null : cash;
        return Ok(res);
    }

    [HttpGet("bank-reco")]
    [Permission("accounts.bank-reco", PermissionAction.View)]
    public async Task<IActionResult> BankReco([FromQuery] Guid accountId, [FromQuery] DateOnly from, [FromQuery] DateOnly to,
        [FromQuery] string status = "all")
    {
        // Bank/Cash only.
        var isBank = await _db.Accounts.AsNoTracking()
            .Where(a => a.Id == accountId)
            .Select(a => (bool?)a.IsBankOrCash)
            .FirstOrDefaultAsync();
        // Projecting to bool? lets a missing account (null) be told apart from a non-bank account
        // (false).
        if (isBank is null) return NotFound(new { error = "Account not found." });
        if (isBank is false)
            return UnprocessableEntity(new { error = "Bank reconciliation applies to bank and cash accounts only." });

        // Entries dated up to "to" are kept, except those cleared before "from". An earlier entry
        // still uncleared, or cleared inside the period, shows up, while one cleared before the
        // period does not.
        var q = _db.VoucherEntries.AsNoTracking()
            .Join(_db.Vouchers, x => x.VoucherId, v => v.Id, (x, Voucher) => new { x.Id, x.AccountId, x.Debit, x.Credit, x.InstrumentNo, x.InstrumentDate, x.ClearedOn, Voucher })
            .Where(e => e.AccountId == accountId
                     && e.Voucher.Date <= to
                     // Pre-period unclears still show.
                     && (e.ClearedOn == null || e.ClearedOn >= from)
                     // Cancelled vouchers never clear and must not appear.
                     && e.Voucher.Status == DocumentStatus.Posted);

        // The status match is case-sensitive. Any other value keeps both cleared and uncleared
        // entries.
        if (status == "cleared") q = q.Where(e => e.ClearedOn != null);
        else if (status == "uncleared") q = q.Where(e => e.ClearedOn == null);

        // The opening sums reuse the filtered query, so they follow the status filter and also
        // leave out entries cleared before "from".
        var openingDebit = await q.Where(e => e.Voucher.Date < from).SumAsync(e => e.Debit);
        var openingCredit = await q.Where(e => e.Voucher.Date < from).SumAsync(e => e.Credit);

        // Ordering by date and then by entry id keeps ties stable. The second ClearRow argument
        // flags rows dated before the period.
        var list = await q
            .OrderBy(e => e.Voucher.Date).ThenBy(e => e.Id)
            .Select(e => new ClearRow(e.Id, e.Voucher.Date < from, e.Voucher.Date,
                e.Debit, e.Credit, e.InstrumentNo, e.InstrumentDate, e.ClearedOn))
            .ToListAsync();

        return Ok(new { openingDebit, openingCredit, rows = list });
    }

    [HttpPut("bank-reco")]
    [Permission("accounts.bank-reco", PermissionAction.Edit)]
    public async Task<IActionResult> SaveBankReco(List<ClearDto> items)
    {
        // Entries are loaded with tracking so the ClearedOn assignments below are saved by
        // SaveChangesAsync.
        var ids = items.Select(i => i.EntryId).ToList();
        var entries = await _db.VoucherEntries.Where(e => ids.Contains(e.Id)).ToListAsync();

        // Each owning voucher's date, number and status.
        var vIds = entries.Select(e => e.VoucherId).Distinct().ToList();
        var by = await _db.Vouchers.AsNoTracking().Where(v => vIds.Contains(v.Id))
            .ToDictionaryAsync(v => v.Id, v => new { v.Date, v.Number, v.Status });

        // Checks and assignments run item by item. The first failing item returns before
        // SaveChangesAsync, so nothing from the batch is saved, and a repeated entry id keeps its
        // last value.
        foreach (var i in items)
        {
            var e = entries.FirstOrDefault(x => x.Id == i.EntryId);
            if (e is null || !by.TryGetValue(e.VoucherId, out var v)) return BadRequest(new { error = "An entry no longer exists. Reload." });

            // Only Posted vouchers accept a change here; a cancelled one gets this response.
            if (v.Status != DocumentStatus.Posted)
                return UnprocessableEntity(new { error = $"Voucher {v.Number} is cancelled." });

            // A null ClearedOn un-clears the entry and skips the date check. A clearing date equal
            // to the voucher date is accepted.
            if (i.ClearedOn is { } clearedOn && clearedOn < v.Date)
                return BadRequest(new { error = $"{v.Number}: clearing date cannot be before the voucher date {v.Date:dd-MM-yyyy}." });

            e.ClearedOn = i.ClearedOn;
        }
        await _db.SaveChangesAsync();
        return NoContent();
    }

    // Live accounts of the company keyed by id, with whether they are bank/cash, their system role
    // and their group's name.
    private async Task<Dictionary<Guid, AccInfo>> AccountInfoAsync() =>
        await _db.Accounts.AsNoTracking().IgnoreQueryFilters()
            .Where(a => a.CompanyId == Company)
            .Select(a => new { a.Id, Info = new AccInfo(a.Name, a.IsBankOrCash, a.System, _db.AccountGroups.IgnoreQueryFilters().Where(g => g.Id == a.GroupId).Select(g => g.Name).FirstOrDefault() ?? "") })
            .ToDictionaryAsync(a => a.Id, a => a.Info);

    // A cancelled voucher carries its reversal entries; leave them out.
    private static List<VoucherEntry> Originals(Voucher v) =>
        v.Status != DocumentStatus.Cancelled
            ? v.Entries
            : v.Entries.Where(e => e.Narration == null || !e.Narration.StartsWith(ReversalPrefix)).ToList();

    /// <summary>
    /// For Contra, cash moved to bank shows the cash account as ledger, the bank as account, and
    /// the debit total as amount, for example 500. Journal lists debit names, then " / ", then
    /// credit names. Every other type sums both sides of its bank or cash legs, so a receipt with a
    /// bank debit of 1000 shows amount 1000.
    /// </summary>
    private static object Summary(Voucher v, Dictionary<Guid, AccInfo> names, Dictionary<Guid, string> cats, Dictionary<Guid, string> users)
    {
        // On cancelled vouchers, Originals drops entries whose narration starts with
        // ReversalPrefix, so the figures reflect the original posting rather than netting to zero.
        var all = Originals(v);
        var bank = all.Where(x => IsBankOrCash(x)).ToList();
        var other = all.Where(x => !IsBankOrCash(x) && !IsTax(x) && !IsDiscount(x)).ToList();

        string ledger, account;
        decimal amount;
        switch (v.Type)
        {
            case VoucherType.Contra:
                ledger = string.Join(", ", all.Where(x => x.Credit > 0).Select(NameOf));
                account = string.Join(", ", all.Where(x => x.Debit > 0).Select(NameOf));
                amount = all.Sum(x => x.Debit);
                break;
            case VoucherType.Journal:
                ledger = string.Join(", ", all.Where(x => x.Debit > 0).Select(NameOf).Distinct())
                    + " / " + string.Join(", ", all.Where(x => x.Credit > 0).Select(NameOf).Distinct());
                account = "";
                amount = all.Sum(x => x.Debit);
                break;
            default:
                ledger = string.Join(", ", other.Select(NameOf).Distinct());
                account = string.Join(", ", bank.Select(NameOf).Distinct());
                amount = bank.Sum(x => x.Debit + x.Credit);
                break;
        }

        var instrument = bank.FirstOrDefault();
        // Tax and discount add debit and credit, so they come out positive whichever side the leg
        // sits on, for every voucher type.
        var tax = all.Where(IsTax).Sum(x => x.Debit + x.Credit);
        var discount = all.Where(IsDiscount).Sum(x => x.Debit + x.Credit);

        return new
        {
            v.Id,
            v.Number,
            v.Date,
            type = v.Type.ToString(),
            status = v.Status.ToString(),
            ledger,
            account,
            amount,
            tax,
            discount,
            payMode = instrument?.PaymentMode,
            instrumentNo = instrument?.InstrumentNo,
            instrumentDate = instrument?.InstrumentDate,
            v.Reference,
            v.Narration,
            v.Remarks,
            v.CancelReason,
            v.PartyId,
            category = v.CategoryId is { } c ? cats.GetValueOrDefault(c) : null,
            user = v.CreatedBy is { } u ? users.GetValueOrDefault(u) : null,
        };

        // These local functions read the names map captured from the call. Unknown accounts count
        // as neither bank nor cash, and NameOf gives them an empty string.
        bool IsBankOrCash(VoucherEntry x) => names.TryGetValue(x.AccountId, out var n) && n.IsBankOrCash;
        bool IsTax(VoucherEntry x) => names.TryGetValue(x.AccountId, out var n) && n.IsTax;
        bool IsDiscount(VoucherEntry x) => names.TryGetValue(x.AccountId, out var n) && n.IsDiscount;
        string NameOf(VoucherEntry x) => names.TryGetValue(x.AccountId, out var n) ? n.Name : "";
    }

    /// <summary>Finance ledgers guarded by the permission the caller holds.</summary>
    private async Task<bool> AllowedFor(VoucherType t, PermissionAction action)
    {
        // The role comes from the "role" claim. When that claim is absent, null is passed on as
        // the role.
        var perms = await PermissionCache.GetAsync(HttpContext.RequestServices,
            User.FindFirst("role")?.Value);
        // A feature grants access only if it is present and Allowed passes for the requested
        // action.
        bool P(string feature) => perms.TryGetValue(feature, out var p) && PermissionAttribute.Allowed(p, action);
        // Any type not listed (the types bills post) is denied.
        return t switch
        {
            VoucherType.Expense => P("accounts.expense"),
            VoucherType.Income => P("accounts.income"),
            VoucherType.Contra => P("accounts.contra"),
            VoucherType.Journal => P("accounts.journal"),
            // Receipt and Payment also accept the general voucher permission.
            VoucherType.Receipt => P("accounts.receipt") || P("accounts.voucher"),
            VoucherType.Payment => P("accounts.payment") || P("accounts.voucher"),
            _ => false,
        };
    }

    /// <summary>
    /// The property is looked up by name and the value is rendered through ToString. A missing
    /// property or a null value gives null.
    /// </summary>
    internal static string? Get(object r, string k) => r.GetType().GetProperty(k)?.GetValue(r)?.ToString();
}
