/*
 * Serves lookup values and creates measurement units through an Entity Framework Core context.
 * Lookups are read without change tracking, optionally narrowed to one group and sorted for
 * display. Unit creation validates, normalises the code, rejects duplicates and then saves.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Application;
using BririVex.Domain.Catalog;
using BririVex.Domain.Common;
using BririVex.Infrastructure.Data;

namespace BririVex.Api.Controllers;

public sealed partial class MastersController(BririVexDbContext db):ControllerBase{
 /// <summary>
 /// A missing or whitespace group returns every group's rows.
 /// </summary>
 [HttpGet("lookups")]
 public async Task<IActionResult> Lookups([FromQuery]string? group)
 {var q=db.Lookups.AsNoTracking(); if(!string.IsNullOrWhiteSpace(group))q=q.Where(l=>l.Group==group); return Ok(await q.OrderBy(l=>l.Group).ThenBy(l=>l.SortOrder).ThenBy(l=>l.Name).Select(l=>new{l.Id,l.Group,l.Code,l.Name,l.LocalName,l.SortOrder,l.IsActive}).ToListAsync());}
 /// <summary>
 /// The duplicate check uses the trimmed upper-cased code, so " kg " collides with "KG".
 /// Out-of-range decimal places are clamped rather than rejected, so 5 becomes 3 and -1 becomes 0.
 /// </summary>
 [HttpPost("units")]
 public async Task<IActionResult> Unit(UnitDto d)
 {if(string.IsNullOrWhiteSpace(d.Code)||string.IsNullOrWhiteSpace(d.Name))return Bad("Code and name are required.");var code=d.Code.Trim().ToUpperInvariant();if(await db.Units.AnyAsync(u=>u.Code==code))return Bad("This unit already exists.");var u=new Unit{CompanyId=Company,Code=code,Name=d.Name.Trim(),Uqc=N(d.Uqc),DecimalPlaces=Math.Clamp(d.DecimalPlaces,0,3)};db.Units.Add(u);await db.SaveChangesAsync();return Ok(new{u.Id});}
}
