/*
 * Creates ledger account groups for the current company from POSTed data. The handler rejects a
 * blank name or an existing trimmed name, builds the entity, saves it through db and returns the
 * new Id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Organization;
using BririVex.Domain.Parties;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController : ControllerBase
{
    // ---------- Pay mode links ----------
    public sealed record PayModeLinkDto(string PayMode, Guid? AccountId);

    // ---------- Account-group Create ----------
    [HttpPost("account-groups"), Security.Permission("master.account-groups", Domain.Security.PermissionAction.Create)]
    public async Task<IActionResult> CreateAccountGroup([FromBody] AccountGroupDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Group name is required.");
        // The lookup uses the trimmed name, the same value saved below, so " Cash" and "Cash"
        // count as duplicates.
        if (await db.AccountGroups.AnyAsync(g => g.Name == d.Name.Trim())) return Bad("This group already exists.");
        var nature = d.Nature;
        // A found parent's nature overrides the requested one. For example, Income requested under
        // an Expense parent stores Expense. If no group has that ParentId, the requested nature is
        // kept.
        if (d.ParentId is { } pid)
            nature = (await db.AccountGroups.FirstOrDefaultAsync(g => g.Id == pid))?.Nature ?? nature;
        var group = new AccountGroup
        {
            CompanyId = Company, Name = d.Name.Trim(), ParentId = d.ParentId, Nature = nature,
            AffectsGrossProfit = d.AffectsGrossProfit, PrintOrder = d.PrintOrder
        };
        db.AccountGroups.Add(group);
        // Id is read only after SaveChangesAsync, so a key the store sets on insert is returned.
        await db.SaveChangesAsync();
        return Ok(new { Id = group.Id });
    }
}
