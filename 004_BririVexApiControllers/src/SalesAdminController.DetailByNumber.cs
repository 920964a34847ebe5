/*
 * Finds one bill of the current branch by its printed number, first by exact match and then, for
 * numeric input, by its zero-padded sequence after a '/' prefix. It answers 400, 404, 422 or the
 * result of DetailAsync; deleted bills are filtered out of both queries, so they read as not
 * found.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Domain.Common;
using BririVex.Domain.Sales;

namespace BririVex.Api.Controllers;

public sealed partial class SalesAdminController : ControllerBase
{
    /// <summary>
    /// A bill's detail (header + lines + tenders) by its printed number, or 404.
    /// The lookup is scoped to this branch.
    /// </summary>
    [HttpGet("by-number/{number}")]
    public async Task<IActionResult> DetailByNumber(string number)
    {
        // A null number becomes empty, so a blank or whitespace-only number is rejected before any
        // query runs.
        number = (number ?? "").Trim();
        if (number.Length == 0) return BadRequest(new { error = "Enter the bill number." });

        var d = await db.SalesDocuments.AsNoTracking().Include(x => x.Lines).Include(x => x.Tenders)
                    .FirstOrDefaultAsync(x => x.BranchId == Branch
                        && x.Kind == SalesKind.Sales && x.Number == number
                        && !x.IsDeleted);
        // A stored number may carry a prefix ('<prefix>/00042'). The user types the
        // plain part, so fall back to a match that ENDS with '/<number>' (the '/'
        // keeps '00042' from matching inside '000424').
        if (d == null && long.TryParse(number, out var seq))
        {
            // The sequence is stored zero-padded, so a bare '42' must match '00042'.
            var tail = "/" + seq.ToString().PadLeft(5, '0');
            // Several bills can end with the same sequence, so the newest by Date wins. Typing
            // '42' or '00042' both search for '/00042'.
            var matchId = await db.SalesDocuments.AsNoTracking()
                .Where(x => x.BranchId == Branch
                    && x.Kind == SalesKind.Sales
                    && !x.IsDeleted
                    && x.Number.EndsWith(tail))
                .OrderByDescending(x => x.Date).Select(x => x.Id).FirstOrDefaultAsync();
            // The query above fetched only the Id, so the bill is reloaded here with its lines and
            // tenders.
            if (matchId != Guid.Empty)
                d = await db.SalesDocuments.AsNoTracking().Include(x => x.Lines).Include(x => x.Tenders)
                    .FirstAsync(x => x.Id == matchId);
        }
        if (d == null) return NotFound(new { error = $"Bill '{number}' not found." });
        // Cancelled bills are still found, then refused with 422 rather than 404.
        if (d.Status == DocumentStatus.Cancelled)
            return UnprocessableEntity(new { error = $"Bill {d.Number} is cancelled." });

        return Ok(await DetailAsync(d));
    }
}
