/*
 * Serves a filtered list of active ledger accounts for picker controls. Groups are loaded once
 * into a lookup, and each account is resolved against its group to an effective nature, an
 * effective group and a bank/cash flag. The `kind` query value then picks which rows survive.
 * Because every filter reads those derived fields, the classification must run before the switch.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// Generic GL account-picker data source. Replaces the hardcoded CoA tree that was
/// duplicated across ~10 forms (Jv5/Jv3/Jv2/Jv4 detail ChartOfAccounts classes).
/// Each form's cascade picker calls this with a kind ∈ {expense, income, bank, nonbank,
/// all} and binds the resulting list to a cascade step. Trading-system rows (Receipt/Issue/
/// TransferIn/TransferOut/TransFail) are filtered out on the expense/income cascades —
/// they're owned by their dedicated Sales/Purchase/Transfer forms.
///
/// Each row carries an IsBankOrCash flag so the bank/nonbank cascades split cleanly even
/// though both map to the "Asset" Nature.
///
/// Dictionary&lt;Id, name&gt; consumers (PayOrder, PayRequest, AgentLedger, ExpenseSummary,
/// IncomeSummary) read off any kind via the same {id, name} shape.
/// </summary>
public sealed partial class AccountsController : ControllerBase
{
    /// <summary>
    /// Returns alphabetically ordered account rows shaped as anonymous objects. The `kind` value
    /// only narrows the set and never changes how a row is classified.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string kind)
    {
        // Keyed by group Id, so each account finds its group with one lookup instead of a query
        // per row.
        Dictionary<Guid, AccountGroup> groups = await _db.AccountGroups.AsNoTracking().ToDictionaryAsync(g => g.Id);
        // Settings → "Mapping: Type to COA" source of truth — account group <> account group type
        // <> PARTY by ledger. A party whose COA account belongs to this type gets it as its group,
        // so changing the mapping in Settings changes which parties each group sees, system-wide,
        // without touching the data.
        var partyLedgers = (await _db.Parties.AsNoTracking()
            .Select(p => new { p.LedgerId, p.Id, p.Type })
            .ToListAsync())
            .ToDictionary(p => p.LedgerId);
        // Inactive accounts never reach the picker. Sorting by name here sets the final output
        // order, because the later filters keep the relative order.
        List<Account> accounts = await _db.Accounts.AsNoTracking()
            .Where(a => a.IsActive)
            .OrderBy(a => a.Name)
            .ToListAsync();

        // `Select` is deferred, so this projection and any filter added below run only when the
        // result is enumerated for the response.
        var rows = accounts.Select(a =>
        {
            // An account whose group Id is not in the lookup leaves `grp` null, so its system and
            // nature fall back to empty strings.
            groups.TryGetValue(a.AccountGroupId, out AccountGroup? grp);
            string system = grp?.System ?? string.Empty;
            string nature = grp?.Nature ?? string.Empty;
            // EFFECTIVE group: a custom group mapping wins; else the default for this nature (so a
            // cargo/bank account shows under its real group — CASH & BANK / CARGOS IN DDP — even when its
            // stored group is a generic Trading bucket). Decides which party group a party inherits.
            string mappedGroup = grp?.DisplayName ?? string.Empty;
            // USER CHOICE ALWAYS WINS — stored parent first (a Tree-Assistant pick must survive reload).
            string effGroup = !string.IsNullOrWhiteSpace(mappedGroup) ? mappedGroup
                : (grp?.Nature != null && GroupForNature.TryGetValue(grp.Nature, out string? gg) ? gg : $"Unset {grp?.Nature}");
            // USER-MARKED Name2 wins EVEN ON A GENERIC (Trading/JOURNAL/SYSTEM) PARENT — this is the
            // very case it exists for: a bank under a MASTER/SYSTEM trading group with name2 "Bank"
            // must not show in the EXPENSE tree.
            // Name2 is never auto-set and a purchase/sale trading account never stores Name2, so an
            // explicit non-blank Name2 is the strongest possible marker — it FORCES the Bank/Subject
            // override before any default or nature classification. Only truly blank Name2 falls
            // through to display-only reclassification of generic (Trading/JOURNAL/SYSTEM …) parents.
            string n2 = a.Name2 ?? string.Empty;
            // Exact, case-sensitive comparison: only these three literal `Name2` values take the
            // forced override path.
            bool subjectLike = n2 == "Subject" || n2 == "Bank" || n2 == "Cash";
            // Example: a leaf account whose `Name2` is "Bank" gets nature "Bank" without calling
            // `DisplayNature`. The same account with a blank `Name2` is classified by
            // `DisplayNature` from its trimmed name and group data.
            string effNature = subjectLike ? (n2 == "Bank" ? "Bank" : "Expense")
                : AccountOut.DisplayNature((a.Name ?? string.Empty).Trim(), nature, system, mappedGroup, n2);
            // The group is overridden only for marked accounts whose group is not flagged as a
            // group or whose system is Trading, JOURNAL or SYSTEM. Example: `Name2` "Bank" under a
            // Trading group shows as "Cash & Bank".
            string effGroupFinal = (subjectLike && (!grp!.IsGroup || system is "Trading" or "JOURNAL" or "SYSTEM"))
                ? (n2 == "Bank" ? "Cash & Bank" : "Expense") : effGroup;
            // A headless group (no Sub-Head1) has no displayable account row, so its nature for the
            // cascade must resolve from its own name — systemAware:true forces a named group even if a
            // stale grp.System is set, so a Bank group (e.g. 'CASH & BANK') is never misclassed Trading.
            bool isBank = a.IsGroup
                ? (AccountOut.DisplayNature((a.Name ?? string.Empty).Trim(), nature, system, isGroup: true) == "Bank")
                : effNature == "Bank";
            // `Head2` carries the account's `Head1Id`. Lower-case members such as `nature` and
            // `group` are what the switch below filters on.
            return new { a.Id, a.Name, a.Name2, a.Code, Head2 = (Guid?)a.Head1Id, nature = effNature, IsBankOrCash = isBank, a.ReportAs, a.IsMainAccount, system = system, group = effGroupFinal };
        });

        // Lower-casing lets "Expense" and "EXPENSE" match. Any unrecognised value falls to
        // `default` and returns every row.
        switch (kind.ToLowerInvariant())
        {
            case "expense":
                // Bank/cash rows and rows whose system is in `TradingSystem` are excluded even
                // when their nature is Expense.
                rows = rows.Where(r => r.nature == "Expense" && !r.IsBankOrCash && !TradingSystem.Contains(r.system));
                break;
            case "income":
                rows = rows.Where(r => r.nature == "Income" && !r.IsBankOrCash && !TradingSystem.Contains(r.system));
                break;
            case "bank":
                // Bank and nonbank split on the flag, not on nature, so together they partition
                // every row.
                rows = rows.Where(r => r.IsBankOrCash);
                break;
            case "nonbank":
                rows = rows.Where(r => !r.IsBankOrCash);
                break;
            default: // "all" — no filter
                break;
        }

        // The filtered sequence is enumerated here, at serialization time.
        return Ok(rows);
    }
}
