/*
 * Returns a party's purchase-entry header defaults after a permission check. It loads the party,
 * the current company and the current branch without tracking. It derives origin and destination
 * state codes and asks GstCalculator whether the trade is inter-state. It then nets the party's
 * open bills in memory into a signed balance and a count of open payables.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Pricing;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

public sealed partial class PurchaseController
{
    /// <summary>
    /// Header defaults for a party on the purchase screens: resolved state codes, the
    /// derived inter-state flag, credit days, and the receivable/payable on-account.
    /// Needs any purchase screen, and denies without saying whether the party exists.
    /// </summary>
    [HttpGet("party/{id:guid}/defaults")]
    public async Task<IActionResult> PartyDefaults(Guid id)
    {
        // The check runs before any lookup, so an unauthorised caller gets the same denial whether
        // or not the party id exists.
        if (!await CanAny(PermissionAction.View, AnyPurchaseScreen))
            return Denied("purchase.entry", PermissionAction.View);

        var party  = await db.Parties.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (party == null) return NotFound();
        // FirstAsync throws if the current company or branch row is missing, unlike the party
        // lookup, which returns 404.
        var company = await db.Companies.AsNoTracking().FirstAsync(c => c.Id == Company);
        var branch  = await db.Branches.AsNoTracking().FirstAsync(b => b.Id == Branch);

        // Origin is the branch's state, falling back to the company's.
        var originState = branch.Address.StateCode ?? company.Address.StateCode;
        // Destination is the party's own state, falling back to their GSTIN.
        var destinationState = party.Address.StateCode
            ?? (party.Gstin?.Length >= 2 ? party.Gstin[..2] : null);

        // Only three columns are fetched, and the sums and count below run in memory over this one
        // list.
        var bills = await db.OpenBills.AsNoTracking().Where(b => b.PartyId == id)
            .Select(b => new { b.IsReceivable, b.Amount, b.Settled }).ToListAsync();
        var onAccount   = bills.Where(b => !b.IsReceivable).Sum(b => b.Amount - b.Settled);
        var openExpense = bills.Where(b =>  b.IsReceivable).Sum(b => b.Amount - b.Settled);

        // Blank address parts are dropped so no empty commas appear. Example: a payable of 1000
        // with 400 settled and an unsettled receivable of 300 give 600 − 300 = 300 outstanding and
        // one open bill. Fully settled bills add zero and are not counted.
        return Ok(new
        {
            party.Id,
            party.Code, party.Name, party.ShortName,
            party.Gstin, party.Mobile, party.CreditDays,
            address = string.Join(", ", new[] { party.Address.Line1, party.Address.Line2, party.Address.Line3,
                party.Address.City, party.Address.Pincode }.Where(x => !string.IsNullOrWhiteSpace(x))),
            stateCode = destinationState,
            state = party.Address.State,
            interState = GstCalculator.IsInterState(originState, destinationState),
            outstanding = onAccount - openExpense,   // positive = payable, negative = receivable
            openBills = bills.Count(b => !b.IsReceivable && b.Amount - b.Settled != 0m)
        });
    }
}
