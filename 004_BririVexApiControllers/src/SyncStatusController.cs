/*
 * Reports this install's deployment mode, database provider and, when a SyncClient is registered,
 * its current status, and can start a sync at once. SyncClient is resolved optionally from the
 * service provider, so its absence marks a non-counter install.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using BririVex.Infrastructure;
using BririVex.Infrastructure.Sync;

namespace BririVex.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/sync-status")]
public sealed class SyncStatusController : ControllerBase
{
    private readonly IServiceProvider _sp;
    private readonly BririVexOptions _opt;

    public SyncStatusController(IServiceProvider sp, BririVexOptions opt)
    {
        _sp = sp; _opt = opt;
    }

    [HttpGet]
    public IActionResult Get()
    {
        // GetService returns null instead of throwing when no SyncClient is registered, so status
        // is then serialized as null.
        var client = _sp.GetService<SyncClient>();
        return Ok(new
        {
            mode = _opt.Mode.ToString(),
            provider = _opt.DatabaseProvider,
            status = client?.Status
        });
    }

    [HttpPost("now")]
    public async Task<IActionResult> Now(CancellationToken ct)
    {
        var client = _sp.GetService<SyncClient>();
        // Starting a sync needs a client, so here its absence is an error rather than a null
        // field.
        if (client is null) return BadRequest(new { error = "Not a counter installation." });
        var status = await client.SyncNowAsync(ct);
        return Ok(status);
    }
}
