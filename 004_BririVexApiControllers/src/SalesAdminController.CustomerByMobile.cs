/*
 * Serves a sales-permission lookup that finds a non-supplier party by exact mobile match and
 * returns its details with a net balance from its open bills; receivable bills add to that balance
 * and the other bills subtract from it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    [Permission("sales.return", PermissionAction.View)]
    [HttpGet("customers/{mobile}")]
    public async Task<IActionResult> GetCustomer(string mobile)
    {
        // If several non-supplier parties share this mobile, only one of them is returned.
        var p = await db.Parties.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Mobile == mobile && x.Type != PartyType.Supplier);
        if (p is null) return NotFound(new { error = "No customer with this mobile." });

        // Each bill counts only its unsettled part, Amount minus Settled.
        var balance = await (from b in db.OpenBills
                             where b.PartyId == p.Id && b.IsReceivable
                             select b.Amount - b.Settled)
                            .SumExactAsync(db);
        var onAccount = await (from b in db.OpenBills
                               where b.PartyId == p.Id && !b.IsReceivable
                               select b.Amount - b.Settled)
                              .SumExactAsync(db);
        // For example, 500 unsettled receivable and 120 held on account give a previousBalance of
        // 380, which turns negative when more is held than owed.
        return Ok(new
        {
            p.Id,
            p.Name,
            p.Mobile,
            p.Gstin,
            p.PriceLevel,
            p.LoyaltyPoints,
            previousBalance = balance - onAccount,
            stateCode = p.Address.StateCode,
            address = p.Address.Line1
        });
    }
}
