/*
 * Serves the back-office master lists over HTTP under one route: generic lookup rows that share a
 * table and are told apart by group, a self-referencing item group tree, units of measure, a
 * company's tax rate list and a self-referencing account group tree. Every write action carries a
 * permission attribute naming a screen key and an add, edit or delete action, while most reads
 * carry none. Writes follow the same path: load the tracked row, validate, copy the trimmed DTO
 * values onto the entity, then save once through the shared DbContext. Deletes first look for rows
 * that still reference the target, and then either deactivate it (lookups) or refuse (item groups,
 * units).
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Parties;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>
/// Reference masters, item group tree, units and account groups.
/// </summary>
[ApiController, Authorize, Route("api/masters")]
public sealed partial class MastersController(BririVexDbContext db, IRequestContext ctx, SettingsService settings) : ControllerBase
{
    /// <summary>
    /// The null-forgiving Value throws InvalidOperationException when the request context has no
    /// company, so actions that stamp CompanyId fail rather than save a row without one.
    /// </summary>
    private Guid Company => ctx.CompanyId!.Value;
    private Guid Branch => ctx.BranchId!.Value;

    /// <summary>
    /// Normalises optional text: null, empty or whitespace becomes null and anything else is
    /// trimmed, so "  Red " is stored as "Red" and "   " as null.
    /// </summary>
    private static string? N(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    /// <summary>
    /// Every validation failure returns 400 with the same body shape, { error = message }, which
    /// the client can read in one place.
    /// </summary>
    private IActionResult Bad(string msg) => BadRequest(new { error = msg });

    // ---- Reference masters ---------------------------------------------
    /// <summary>The lookup groups + their labels (drives the generic screen).</summary>
    [HttpGet("lookup-groups"), Security.Permission("master.lookups", PermissionAction.View)]
    public IActionResult Groups() =>
        Ok(LookupGroups.Select(g => new { key = g.Item1, label = g.Item2 }));

    /// <summary>Rows of a lookup group — or every group when none is given.</summary>
    [HttpGet("lookups")]
    public async Task<IActionResult> Lookups([FromQuery] string? group)
    {
        var q = db.Lookups.AsNoTracking().AsQueryable();
        // With no group given, every group is returned, and the ordering below keeps each group's
        // rows together.
        if (!string.IsNullOrWhiteSpace(group)) q = q.Where(l => l.Group == group);
        var rows = await q.OrderBy(l => l.Group).ThenBy(l => l.SortOrder).ThenBy(l => l.Name)
            .Select(l => new
            {
                id = l.Id, group = l.Group, code = l.Code, name = l.Name,
                localName = l.LocalName, sortOrder = l.SortOrder, isActive = l.IsActive,
            })
            .ToListAsync();
        return Ok(rows);
    }

    /// <summary>Create one row. Name is required and unique within its group.</summary>
    [HttpPost("lookups"), Security.Permission("master.lookups", PermissionAction.Create)]
    public async Task<IActionResult> CreateLookup(LookupDto d)
    {
        // Validation runs before the new entity exists, so a bad request never adds anything to
        // the change tracker.
        if (await ValidateLookup(d, null) is { } error) return Bad(error);
        var l = new Lookup { CompanyId = Company, Group = d.Group };
        // MapLookup may query this group's existing codes, and it does so before Add so the new
        // unsaved row is not among them.
        await MapLookup(d, l);
        db.Lookups.Add(l);
        await db.SaveChangesAsync();
        return Ok(new { l.Id, l.Code });
    }

    /// <summary>Edit name, native name, order, code or active flag. The group
    /// never changes.</summary>
    [HttpPut("lookups/{id:guid}"), Security.Permission("master.lookups", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateLookup(Guid id, LookupDto d)
    {
        var l = await db.Lookups.FirstOrDefaultAsync(x => x.Id == id);
        if (l is null) return NotFound();
        // The group is forced to the stored one for both validation and mapping, so a group sent
        // by the client is ignored, and the name check is scoped to the row's real group.
        if (await ValidateLookup(d with { Group = l.Group }, id) is { } error) return Bad(error);
        await MapLookup(d with { Group = l.Group }, l);
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Delete a row — or deactivate it when records already reference it,
    /// so historic rows never keep a dangling id.</summary>
    [HttpDelete("lookups/{id:guid}"), Security.Permission("master.lookups", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteLookup(Guid id)
    {
        var l = await db.Lookups.FirstOrDefaultAsync(x => x.Id == id);
        if (l is null) return NotFound();

        // Anything still pointing at it? Items reference brand/size/colour/style,
        // employees reference department/designation/salary type, parties reference area.
        var used = await db.Items.AnyAsync(i =>
                i.BrandId == id || i.SizeId == id || i.ColourId == id || i.StyleId == id)
            || await db.Employees.AnyAsync(e =>
                e.DepartmentId == id || e.DesignationId == id || e.SalaryTypeId == id)
            || await db.Parties.AnyAsync(p => p.AreaId == id);

        // A referenced row is only flagged inactive and the response says so with 200, while an
        // unreferenced row is removed and the response is 204.
        if (used)
        {
            l.IsActive = false;
            await db.SaveChangesAsync();
            return Ok(new { deactivated = true });
        }
        db.Lookups.Remove(l);
        await db.SaveChangesAsync();
        return NoContent();
    }

    /// <summary>Shared between create and edit.</summary>
    private async Task<string?> ValidateLookup(LookupDto d, Guid? id)
    {
        // The group must be one of the keys in LookupGroups, the same list the lookup-groups
        // endpoint returns.
        if (string.IsNullOrWhiteSpace(d.Group) || LookupGroups.All(g => g.Item1 != d.Group))
            return "Choose a valid reference group.";
        if (string.IsNullOrWhiteSpace(d.Name)) return "Name is required.";
        var name = d.Name.Trim();
        // On create id is null, so l.Id != id holds for every row and all names in the group
        // count. On edit the row's own name is excluded. The trimmed name is compared, which
        // matches how MapLookup stores names.
        if (await db.Lookups.AnyAsync(l => l.Group == d.Group && l.Name == name && l.Id != id))
            return $"'{name}' already exists in this group.";
        return null;
    }

    /// <summary>Auto-codes when none is given: the highest numeric code + 1,
    /// zero-padded to three.</summary>
    private async Task MapLookup(LookupDto d, Lookup l)
    {
        l.Name = d.Name.Trim();
        l.LocalName = N(d.LocalName);
        l.SortOrder = d.SortOrder;
        l.IsActive = d.IsActive;
        // An explicit code always wins and is stored trimmed, with no uniqueness check.
        if (!string.IsNullOrWhiteSpace(d.Code))
        {
            l.Code = d.Code.Trim();
            return;
        }
        // Reached only when no code was sent, so an edit with a blank code keeps the existing one
        // and only a row without a code gets a generated one.
        if (!string.IsNullOrEmpty(l.Code)) return;  // edit keeps its code

        var codes = await db.Lookups.Where(x => x.Group == d.Group).Select(x => x.Code).ToListAsync();
        // Codes that do not parse count as 0. For codes "001", "007" and "A1" the values are 1, 7
        // and 0, so next is 8 and the code is "008". An empty group gives 0 + 1, which is "001".
        // The "000" format only pads, so 1000 prints as "1000".
        var next = codes.Select(c => int.TryParse(c, out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        l.Code = next.ToString("000");
    }

    // ---- Item groups ---------------------------------------------------
    [HttpGet("categories")]
    public async Task<IActionResult> Categories()
    {
        var rows = await db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToListAsync();
        // Built from the same result set, so parentName is null both for root groups and for a
        // ParentId that matches no loaded row.
        var names = rows.ToDictionary(c => c.Id, c => c.Name);
        return Ok(rows.Select(c => new
        {
            c.Id, c.Name, c.LocalName, c.ParentId,
            parentName = c.ParentId is Guid p && names.TryGetValue(p, out var n) ? n : null,
            c.SortOrder,
        }));
    }

    [HttpPost("categories"), Security.Permission("master.item-groups", PermissionAction.Create)]
    public async Task<IActionResult> CreateCategory(CategoryDto d)
    {
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Name is required.");
        // Names must be unique across all item groups, not just among siblings under one parent.
        var exists = await db.Categories.AnyAsync(x => x.Name == d.Name.Trim());
        if (exists) return Bad("This item group already exists.");
        var c = new Category
        {
            CompanyId = Company,
            Name = d.Name.Trim(),
            LocalName = N(d.LocalName),
            ParentId = d.ParentId,
            SortOrder = d.SortOrder,
        };
        db.Categories.Add(c);
        await db.SaveChangesAsync();
        return Ok(new { id = c.Id });
    }

    [HttpPut("categories/{id:guid}"), Security.Permission("master.item-groups", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateCategory(Guid id, CategoryDto d)
    {
        var c = await db.Categories.FirstOrDefaultAsync(x => x.Id == id);
        if (c is null) return NotFound();
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Name is required.");
        // Rejects a group that names its own id as its parent before any field is changed.
        if (d.ParentId == id) return Bad("A group cannot be its own parent.");
        var exists = await db.Categories.AnyAsync(x => x.Name == d.Name.Trim() && x.Id != id);
        if (exists) return Bad("This item group already exists.");

        c.Name = d.Name.Trim();
        c.LocalName = N(d.LocalName);
        c.ParentId = d.ParentId;
        c.SortOrder = d.SortOrder;
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("categories/{id:guid}"), Security.Permission("master.item-groups", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteCategory(Guid id)
    {
        var c = await db.Categories.FirstOrDefaultAsync(x => x.Id == id);
        if (c is null) return NotFound();
        // Deletion is refused, never downgraded to deactivation: first if any item uses the group,
        // then if any group lists it as parent. Both checks must pass before Remove.
        if (await db.Items.AnyAsync(i => i.CategoryId == id)) return Bad("Items use this group. Move them first.");
        if (await db.Categories.AnyAsync(x => x.ParentId == id)) return Bad("This group has sub-groups.");
        db.Categories.Remove(c);
        await db.SaveChangesAsync();
        return NoContent();
    }

    // ---- Units -------------------------------------------------------
    [HttpGet("units")]
    public async Task<IActionResult> Units() => Ok(await db.Units.AsNoTracking()
        .OrderBy(u => u.Code).Select(u => new
        {
            id = u.Id, code = u.Code, name = u.Name, uqc = u.Uqc, decimalPlaces = u.DecimalPlaces,
        }).ToListAsync());

    [HttpPost("units"), Security.Permission("master.units", PermissionAction.Create)]
    public async Task<IActionResult> CreateUnit(UnitDto d)
    {
        // The code is trimmed and upper-cased, so "kg " and "KG" collide in the duplicate check.
        // Decimal places are clamped to 0–3, so 5 is stored as 3 and -1 as 0.
        if (string.IsNullOrWhiteSpace(d.Code) || string.IsNullOrWhiteSpace(d.Name)) return Bad("Code and name are required.");
        var code = d.Code.Trim().ToUpperInvariant();
        if (await db.Units.AnyAsync(u => u.Code == code)) return Bad("This unit already exists.");
        var u = new Unit { CompanyId = Company, Code = code, Name = d.Name.Trim(), Uqc = N(d.Uqc), DecimalPlaces = Math.Clamp(d.DecimalPlaces, 0, 3) };
        db.Units.Add(u);
        await db.SaveChangesAsync();
        return Ok(new { id = u.Id });
    }

    [HttpPut("units/{id:guid}"), Security.Permission("master.units", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateUnit(Guid id, UnitDto d)
    {
        var u = await db.Units.FirstOrDefaultAsync(x => x.Id == id);
        if (u is null) return NotFound();
        var code = d.Code.Trim().ToUpperInvariant();
        if (await db.Units.AnyAsync(x => x.Code == code && x.Id != id)) return Bad("This unit already exists.");
        // Update uses the same normalisation as create, so codes and decimal places follow the
        // same rules whichever path wrote them.
        u.Code = code; u.Name = d.Name.Trim(); u.Uqc = N(d.Uqc); u.DecimalPlaces = Math.Clamp(d.DecimalPlaces, 0, 3);
        await db.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("units/{id:guid}"), Security.Permission("master.units", PermissionAction.Delete)]
    public async Task<IActionResult> DeleteUnit(Guid id)
    {
        var u = await db.Units.FirstOrDefaultAsync(x => x.Id == id);
        if (u is null) return NotFound();
        // Unlike lookups, a unit still used by items is never deactivated, and the request fails.
        if (await db.Items.AnyAsync(i => i.UnitId == id)) return Bad("Items use this unit.");
        db.Units.Remove(u); await db.SaveChangesAsync(); return NoContent();
    }

    [HttpGet("tax-rates")]
    public Task<IActionResult> TaxRateList() => TaxRates();

    [HttpGet("account-groups")]
    public async Task<IActionResult> AccountGroups()
    {
        var rows = await db.AccountGroups.AsNoTracking()
            .OrderBy(g => g.PrintOrder).ThenBy(g => g.Name).ToListAsync();
        // Same parent-name resolution as the item group tree: an unknown or null parent yields a
        // null parentName.
        var names = rows.ToDictionary(g => g.Id, g => g.Name);
        return Ok(rows.Select(g => new
        {
            g.Id, g.Name, g.ParentId,
            parentName = g.ParentId is Guid p && names.TryGetValue(p, out var n) ? n : null,
            nature = g.Nature.ToString(), g.AffectsGrossProfit,
            g.PrintOrder, g.IsSystem,
        }));
    }

    [HttpPut("account-groups/{id:guid}"), Security.Permission("master.account-groups", PermissionAction.Edit)]
    public async Task<IActionResult> UpdateAccountGroup(Guid id, AccountGroupDto d)
    {
        var g = await db.AccountGroups.FirstOrDefaultAsync(x => x.Id == id);
        if (g is null) return NotFound();
        if (string.IsNullOrWhiteSpace(d.Name)) return Bad("Group name is required.");
        if (d.ParentId == id) return Bad("A group cannot be under itself.");
        var exists = await db.AccountGroups.AnyAsync(x => x.Name == d.Name.Trim() && x.Id != id);
        if (exists) return Bad("This group already exists.");
        // Checked after the duplicate test, so a system group keeps its stored name and sending
        // that same name back is allowed.
        if (g.IsSystem && g.Name != d.Name.Trim()) return Bad("Built-in groups cannot be renamed.");

        g.Name = d.Name.Trim(); g.PrintOrder = d.PrintOrder;
        g.AffectsGrossProfit = d.AffectsGrossProfit;
        // For system groups, parent and nature stay as stored while name, print order and the
        // gross-profit flag are still written. For example, a system group sent with a new parent
        // gets only its print order and gross-profit flag changed, and still returns 204.
        if (!g.IsSystem)
        {
            g.ParentId = d.ParentId;
            g.Nature = d.Nature;
        }
        await db.SaveChangesAsync();
        return NoContent();
    }
}
