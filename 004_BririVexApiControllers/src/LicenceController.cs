/*
 * Reports licence state and this machine's ID, activates a pasted key, and lists or removes
 * licensed devices. Every endpoint reads licence rows through the injected service or the database
 * context. Only the status endpoint allows anonymous callers. The device endpoints tell the
 * calling device apart by its X-Device-Id header.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Licensing;
using BririVex.Api.Security;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

[ApiController]
[Route("api/licence")]
public sealed class LicenceController : ControllerBase
{
    private readonly LicenceService svc;
    private readonly BririVexDbContext db;

    /// <summary>WhatsApp number for licence sales.</summary>
    public const string SalesWhatsApp = "910000000000";

    public LicenceController(LicenceService licence, BririVexDbContext db)
    {
        this.svc = licence;
        this.db = db;
    }

    /// <summary>
    /// Current licence state + this PC's Machine ID.
    /// Anonymous: must work before the owner logs in.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        var status = await svc.GetAsync(ct);
        // IgnoreQueryFilters bypasses the global filters, so deleted companies are excluded here
        // by hand. The oldest remaining company names the shop, or null if there is none.
        var shop = await db.Companies.IgnoreQueryFilters()
            .Where(c => !c.IsDeleted).OrderBy(c => c.CreatedAtUtc)
            .Select(c => c.Name).FirstOrDefaultAsync(ct);

        var msg = $"Hello, I want to buy OneTimePOS.\nShop: {shop}\n" +
                  $"Machine ID: {status.MachineId}\nPlan: Single User (₹6,800) / Multi User (₹12,000)";
        return Ok(new {
            status,
            shop,
            buyUrl = "https://sales.example/pricing/",
            whatsapp = $"https://wa.me/{SalesWhatsApp}?text=" + Uri.EscapeDataString(msg),
            requestText = msg
        });
    }

    public sealed record ActivateRequest(string Key);

    [HttpPost("activate")]
    [Authorize]
    [Permission("settings.licence", PermissionAction.Edit)]
    public async Task<IActionResult> Activate(ActivateRequest r, CancellationToken ct)
    {
        // A blank or whitespace key is rejected here and never reaches the service.
        if (string.IsNullOrWhiteSpace(r.Key)) return BadRequest(new { error = "Paste the licence key." });
        var (st, err) = await svc.ActivateAsync(r.Key, ct);
        // The service signals failure with a null status and gives its reason in err.
        return st == null ? BadRequest(new { error = err }) : Ok(st);
    }

    /// <summary>The licensed computers (PCs + phones).</summary>
    [HttpGet("devices")]
    [Authorize]
    [Permission("settings.licence", PermissionAction.View)]
    public async Task<IActionResult> Devices(CancellationToken ct)
    {
        // If the header is absent this is null, and no device is matched as current by it.
        var mine = Request.Headers["X-Device-Id"].FirstOrDefault();
        var rows = await db.LicenceDevices.AsNoTracking()
            .Where(d => !d.Removed)
            .OrderBy(d => d.IsMobile).ThenByDescending(d => d.LastSeenUtc)
            .ToListAsync(ct);

        return Ok(rows.Select(d => new {
            d.Id, d.Name, d.IsMobile, d.LastUser, d.LastIp,
            d.FirstSeenUtc, d.LastSeenUtc,
            current = d.DeviceId == mine
        }));
    }

    [HttpDelete("devices/{id:guid}")]
    [Authorize]
    [Permission("settings.licence", PermissionAction.Edit)]
    public async Task<IActionResult> RemoveDevice(Guid id, CancellationToken ct)
    {
        var row = await db.LicenceDevices.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (row == null) return NotFound();

        // The machine the request comes from cannot be removed.
        if (row.DeviceId == Request.Headers["X-Device-Id"].FirstOrDefault())
            return BadRequest(new { error = "You can't remove the PC you are using." });

        // The row is kept and flagged, so the device listing drops it without deleting any
        // history.
        row.Removed = true;
        await db.SaveChangesAsync(ct);
        return NoContent();
    }
}
