using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Catalog;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    // GET /api/sales-admin/salesman-list
    //   Every user, ordered by name and never filtered by IsActive, together with the
    //   counters of the active branch.
    [HttpGet("salesman-list")]
    public async Task<IActionResult> GetSalesmanList()
    {
        var users = await db.Users.AsNoTracking()
            .OrderBy(u => u.FullName)
            .Select(u => new { u.Id, Name = u.FullName, u.UserName })
            .ToListAsync();

        // Counters of the active branch, ordered by code.
        var counters = await db.Nodes.AsNoTracking()
            .Where(n => n.BranchId == Branch)
            .OrderBy(n => n.Code)
            .Select(n => new { n.Id, n.Code, Name = n.Name })
            .ToListAsync();

        return Ok(new { users, counters });
    }

    // GET /api/sales-admin/items-offline?q=
    //
    // The POS client's offline item lookup: active items whose Name/Code/Barcode match
    // the search text, ordered by name.
    [HttpGet("items-offline")]
    public async Task<IActionResult> GetItemsOffline([FromQuery] string? q, [FromQuery] int take = 1000)
    {
        // Either a sales-return or a quotation grant is enough to read the item list.
        if (!await Can("sales.return", PermissionAction.View) && !await Can("sales.quotation", PermissionAction.View))
        {
            return Forbidden("sales.return", PermissionAction.View);
        }

        q = (q ?? "").Trim();

        // `take` is clamped to [1, 100].
        var items = await db.Items.AsNoTracking()
            .Where(i => i.IsActive)
            .WhereMatches(q)
            .OrderBy(i => i.Name)
            .Take(Math.Clamp(take, 1, 100))
            .Select(i => new
            {
                i.Id,
                Code = i.Code,
                Name = i.Name,
                i.LocalName,
                Mrp = i.Mrp,
                i.SalePrice,
                i.WholesalePrice,
                i.HsnCode,
                StoreLocation = i.StoreLocation,
            })
            .ToListAsync();

        return Ok(items);
    }
}
