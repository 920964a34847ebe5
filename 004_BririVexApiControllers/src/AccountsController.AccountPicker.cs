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
/// all} and binds the resulting list to a cascade step. Trading-system rows (Sales/Purchase
/// and their returns) are filtered out on the expense/income cascades —
/// they're owned by their dedicated Sales/Purchase forms.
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
    public async Task<IActionResult> List([FromQuery] string kind = "all")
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
            // An account whose group Id is not in the lookup leaves `grp` null, so its nature falls
            // back to an empty string and its group shows as Unset.
            groups.TryGetValue(a.GroupId, out AccountGroup? grp);
            // The ledger's posting role (Sales, Purchase …), None for an ordinary ledger.
            string system = a.System.ToString();
            string nature = grp?.Nature.ToString() ?? string.Empty;
            // EFFECTIVE group: the ledger's own group.
            string mappedGroup = grp?.Name ?? string.Empty;
            string effGroup = !string.IsNullOrWhiteSpace(mappedGroup) ? mappedGroup
                : "Unset";
            // Lower-case members such as `nature` and `group` are what the switch below filters on.
            return new { a.Id, a.Name, a.Code, nature, a.IsBankOrCash, system, group = effGroup };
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
