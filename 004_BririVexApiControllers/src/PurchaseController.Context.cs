/*
 * Answers a GET for purchase-screen startup data: after a permission check, it runs read-only
 * queries on db one after another, then merges company and branch details and the lookup lists
 * into one anonymous JSON object.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Organization;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

/// <summary>
/// Backend data for the Purchase Entry screen.
/// </summary>
public sealed partial class PurchaseController : ControllerBase
{
    /// <summary>Header defaults + dropdown source lists for the purchase screen.</summary>
    [HttpGet("context")]
    public async Task<IActionResult> Context()
    {
        // Passing any purchase-screen view permission is enough, but a refusal is always reported
        // under "purchase.entry".
        if (!await CanAny(PermissionAction.View, AnyPurchaseScreen)) return Denied("purchase.entry", PermissionAction.View);

        // FirstAsync throws, rather than returning null, when the company or branch row is
        // missing.
        var company = await db.Companies.AsNoTracking().FirstAsync(c => c.Id == Company);
        var branch  = await db.Branches .AsNoTracking().FirstAsync(b => b.Id == Branch);

        // Part payment selector = Cash/Bank accounts.
        var banks = await db.Accounts.AsNoTracking()
            .Where(a => a.IsBankOrCash && a.IsActive).OrderBy(a => a.Name)
            .Select(a => new { a.Id, a.Name, isCash = a.System == SystemAccount.Cash })
            .ToListAsync();

        // Purchase tax rates from config, never hardcoded; dropdown = distinct configured rates.
        var rates = await db.TaxRates.AsNoTracking().Select(t => t.GstPercent).ToListAsync();
        // Duplicates collapse and rates sort ascending, so stored rates 18, 5, 18 become 5, 18.
        var gstRates = rates.Distinct().OrderBy(r => r).ToList();

        // Every active party type except Customer counts as a supplier.
        var suppliers = await db.Parties.AsNoTracking()
            .Where(p => p.Type != PartyType.Customer && p.IsActive).OrderBy(p => p.Name)
            .Select(p => new { p.Id, p.Code, p.Name, p.ShortName })
            .ToListAsync();

        // userName is null when no user is signed in or no row matches.
        var userName = await db.Users.AsNoTracking()
            .Where(u => u.Id == ctx.UserId)
            .Select(u => u.FullName)
            .FirstOrDefaultAsync();

        // Price-list names: the pricing modes a bill or a party can use.
        var priceLists = Enum.GetNames<PricingMode>();
        // The caller's own permission set rides along with the form context.
        var perms = await PermissionCache.GetAsync(HttpContext.RequestServices, User.FindFirst("role")?.Value);
        var myPermissions = perms.ToDictionary(kv => kv.Key, kv => new { kv.Value.View, kv.Value.Create,
            kv.Value.Edit, kv.Value.Delete, kv.Value.Print, kv.Value.Export, kv.Value.Approve });

        // Each address field uses the branch value unless it is null, then the company value;
        // blank lines are dropped afterwards.
        return Ok(new {
            company = new { company.Name, company.Gstin, company.Phone, company.Email,
                address = new[] { branch.Address.Line1 ?? company.Address.Line1, branch.Address.Line2 ?? company.Address.Line2,
                                  branch.Address.City ?? company.Address.City }.Where(s => !string.IsNullOrWhiteSpace(s)),
                stateCode = branch.Address.StateCode ?? company.Address.StateCode,
                state     = branch.Address.State     ?? company.Address.State },
            branch = new { branch.Id, branch.Name },
            userName,
            banks,
            gstRates,
            suppliers,
            priceLists,
            myPermissions });
    }
}
