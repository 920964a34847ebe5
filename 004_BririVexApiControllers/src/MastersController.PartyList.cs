/*
 * Lists parties for one GET endpoint, first narrowing by party type and by every search word, then
 * taking one of two paths. With no page number it returns up to take rows sorted by name.
 * Otherwise it sums open bills into per-party balances and counts each status over the search
 * results. It then applies the status filter, sorts and returns one page with the counts and the
 * total due. Area names come from a lookup map loaded once per request and are joined in memory.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Accounting;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Domain.Parties;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController : ControllerBase
{
    [HttpGet("parties")]
    public async Task<IActionResult> Parties(string? q, PartyType? type, string? stat, string? sort, bool desc, int? page, int? size, int take = 5000)
    {
        var query = db.Parties.AsNoTracking();
        // Each type filter only excludes the opposite type, so Both parties appear in either view;
        // a null type keeps everyone.
        if (type == PartyType.Customer) query = query.Where(p => p.Type != PartyType.Supplier);
        else if (type == PartyType.Supplier) query = query.Where(p => p.Type != PartyType.Customer);

        if (!string.IsNullOrWhiteSpace(q))
            foreach (var w in q.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // Each word adds its own Where, so every word must match at least one field. For
                // example, "ram delhi" matches a party whose name has ram and whose city has
                // delhi.
                var pat = $"%{PortableQueries.LikeEscape(w)}%";
                query = query.Where(p => EF.Functions.Like(p.Name, pat, "\\") || EF.Functions.Like(p.Code, pat, "\\") || (p.Mobile != null && EF.Functions.Like(p.Mobile, pat, "\\"))
                    || (p.Gstin != null && EF.Functions.Like(p.Gstin, pat, "\\")) || (p.LocalName != null && EF.Functions.Like(p.LocalName, pat, "\\"))
                    || (p.Address.City != null && EF.Functions.Like(p.Address.City, pat, "\\")));
            }

        var areas = await db.Lookups.AsNoTracking().Where(l => l.Group == "area").ToDictionaryAsync(l => l.Id, l => l.Name);
        if (page is null)
        {
            // Take is clamped to 1..5000, so 0 or a negative value returns one row.
            var all = await query.OrderBy(p => p.Name).Take(Math.Clamp(take, 1, 5000)).ToListAsync();
            return Ok(all.Select(p => new
            {
                p.Id,
                p.Name,
                p.Code,
                PartyType = (int)p.Type,
                Kind = p.Type == PartyType.Both ? "customer" : p.Type.ToString().ToLowerInvariant(),
                isActive = p.IsActive,
                Phone = p.Mobile,
                p.Mobile,
                p.Email,
                City = p.Address.City,
                p.Gstin,
                area = p.AreaId is null || !areas.TryGetValue(p.AreaId.Value, out var anm) ? null : anm,
            }));
        }

        // counts by status (+ the outstanding-balance filter)
        var receivable = type is not PartyType.Supplier;
        // Receivable bills are used unless the type is Supplier, so Both and no type use customer
        // balances. Bills are loaded into memory and grouped there.
        var rows = await db.OpenBills.AsNoTracking().Where(b => b.IsReceivable == receivable).Select(b => new { b.PartyId, b.Amount, b.Settled }).ToListAsync();
        // A party with bills of 100 settled 40 and 50 settled 50 gets a balance of 60.
        var due = rows.GroupBy(b => b.PartyId).ToDictionary(g => g.Key, g => g.Sum(b => b.Amount - b.Settled));
        // Statuses are read before the status filter, so every count covers the whole search
        // result.
        var stats = await query.Select(p => new { p.Id, p.IsActive }).ToListAsync();
        // Only positive balances count as due; zero or credit balances are left out.
        var dueIds = stats.Where(p => due.GetValueOrDefault(p.Id) > 0).Select(p => p.Id).ToList();

        var counts = new Dictionary<string, int>
        {
            ["all"] = stats.Count,
            ["active"] = stats.Count(p => p.IsActive),
            ["inactive"] = stats.Count(p => !p.IsActive),
            ["due"] = dueIds.Count,
        };
        var dueTotals = new Dictionary<string, decimal> { ["due"] = dueIds.Sum(id => due[id]) };
        query = stat switch
        {
            "active" => query.Where(p => p.IsActive),
            "inactive" => query.Where(p => !p.IsActive),
            "due" => query.Where(p => dueIds.Contains(p.Id)),
            _ => query,
        };

        // A missing or unknown sort key falls back to Name.
        IOrderedQueryable<Party> ordered = (sort ?? "").ToLowerInvariant() switch
        {
            "code" => desc ? query.OrderByDescending(p => p.Code) : query.OrderBy(p => p.Code),
            "mobile" => desc ? query.OrderByDescending(p => p.Mobile) : query.OrderBy(p => p.Mobile),
            "city" => desc ? query.OrderByDescending(p => p.Address.City) : query.OrderBy(p => p.Address.City),
            "gstin" => desc ? query.OrderByDescending(p => p.Gstin) : query.OrderBy(p => p.Gstin),
            "isactive" => desc ? query.OrderByDescending(p => p.IsActive) : query.OrderBy(p => p.IsActive),
            _ => desc ? query.OrderByDescending(p => p.Name) : query.OrderBy(p => p.Name),
        };
        var pageNo = Paging.Page(page); var pageSize = Paging.Size(size);
        // Id breaks ties so that rows with equal sort keys keep a stable order from page to page.
        var items = await Paging.PageOf(ordered.ThenBy(p => p.Id), pageNo, pageSize).ToListAsync();
        // An unknown or missing stat falls back to the "all" count, matching the unfiltered
        // default above.
        var totalF = counts.TryGetValue(stat ?? "", out var c) ? c : counts["all"];
        return Ok(new PageResult<object>(items.Select(p => (object)new
        {
            p.Id,
            p.Name,
            p.Code,
            PartyType = (int)p.Type,
            Kind = p.Type == PartyType.Both ? "customer" : p.Type.ToString().ToLowerInvariant(),
            isActive = p.IsActive,
            Phone = p.Mobile,
            p.Mobile,
            p.Email,
            City = p.Address.City,
            p.Gstin,
            area = p.AreaId is null || !areas.TryGetValue(p.AreaId.Value, out var anm) ? null : anm,
        }).ToList(), totalF, pageNo, pageSize, counts, dueTotals));
    }
}
