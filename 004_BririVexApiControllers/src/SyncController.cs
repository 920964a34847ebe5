/*
 * Runs the central side of counter sync. Staff with terminal permissions register and list
 * counters, while counters call push and pull without a login and are checked by request headers
 * against a stored key hash. Register makes a random key, stores only its hash on the new Node and
 * returns the plaintext once. Push and Pull first run AuthenticateNodeAsync, then pass the shared
 * db context to SyncEngine, scoped to the caller's node.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using BririVex.Api.Security;
using BririVex.Domain.Organization;
using BririVex.Domain.Security;
using BririVex.Infrastructure;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;
using BririVex.Infrastructure.Sync;

namespace BririVex.Api.Controllers;

[ApiController]
[Route("api/sync")]
public sealed class SyncController : ControllerBase
{
    private readonly BririVexDbContext _db;
    private readonly SyncEngine _engine;
    private readonly PasswordHasher _hasher;
    private readonly BririVexOptions _opt;

    public SyncController(BririVexDbContext db, SyncEngine engine, PasswordHasher hasher, BririVexOptions opt)
    {
        _db = db; _engine = engine; _hasher = hasher; _opt = opt;
    }

    /// <summary>
    /// Central-side setup: register a counter, returns the plaintext sync key once.
    /// </summary>
    [HttpPost("terminals"), Authorize]
    [Permission("settings.terminals", PermissionAction.Create)]
    public async Task<IActionResult> Register(RegisterTerminalRequest r, [FromServices] IRequestContext ctx)
    {
        // Only a central install keeps the node registry that counters authenticate against.
        if (_opt.Mode != DeploymentMode.Server)
            return BadRequest(new { error = "Counters can only be registered on the central server." });
        // Length is checked before upper-casing, so "ab" becomes "AB" and the uniqueness check
        // below compares the normalized code.
        if (string.IsNullOrWhiteSpace(r.Code) || r.Code.Length > 4)
            return BadRequest(new { error = "Counter code: 1–4 characters (used in bill numbers)." });
        var code = r.Code.ToUpperInvariant();
        if (await _db.Nodes.AnyAsync(n => n.Code == code))
            return Conflict(new { error = "Counter code already used." });
        // 32 random bytes encode to a 44-character Base64 string; only its hash is saved, so the
        // key cannot be read back from the database later.
        var key = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // Company always comes from the caller's context; branch falls back to the caller's branch
        // when the request gives none.
        var node = new Node
        {
            CompanyId = ctx.CompanyId!.Value,
            BranchId = r.BranchId ?? ctx.BranchId!.Value,
            Kind = NodeKind.Counter,
            Code = code,
            Name = r.Name,
            SyncKeyHash = _hasher.Hash(key)
        };
        _db.Nodes.Add(node);
        await _db.SaveChangesAsync();
        // The plaintext key appears only in this response.
        return Ok(new { nodeId = node.Id, nodeCode = node.Code, nodeKey = key });
    }

    /// <summary>Counter status list (counters view).</summary>
    [HttpGet("terminals"), Authorize]
    [Permission("settings.terminals", PermissionAction.View)]
    public async Task<IActionResult> Terminals()
        => Ok(await _db.Nodes.AsNoTracking().OrderBy(n => n.Code)
            .Select(n => new { n.Id, n.Code, n.Name, n.Kind, n.BranchId, n.LastSeenUtc }).ToListAsync());

    /// <summary>Counter pushes its changes (authenticated by its node id and sync key headers).</summary>
    [HttpPost("push"), AllowAnonymous]
    public async Task<IActionResult> Push(PushRequest req)
    {
        var node = await AuthenticateNodeAsync();
        // The header credentials and the body's NodeId must name the same node, so a valid key
        // cannot push under another node's id.
        if (node is null || node.Id != req.NodeId) return Unauthorized();
        // Counter may only push its own company's data.
        if (req.Changes.Any(c => c.CompanyId.HasValue && c.CompanyId != node.CompanyId)) return Forbid();
        var result = await _engine.ApplyAsync(_db, req.Changes, relog: true);
        return Ok(result);
    }

    /// <summary>Counter pulls central changes newer than `since`.</summary>
    [HttpGet("pull"), AllowAnonymous]
    public async Task<IActionResult> Pull([FromQuery] long since, [FromQuery] int max = 500)
    {
        var node = await AuthenticateNodeAsync();
        if (node is null) return Unauthorized();
        // The page size is clamped, so max=5 becomes 10 and 5000 becomes 2000; company and node
        // always come from the authenticated node, not the query.
        var result = await _engine.PullAsync(_db, node.CompanyId, node.Id, since, Math.Clamp(max, 10, 2000));
        return Ok(result);
    }

    /// <summary>
    /// Returns null when either header is missing, the id is not a GUID, the node is absent or
    /// deleted, or the key fails the hash check; callers turn null into 401.
    /// A node that passes is stamped as seen straight in the database, so the stamp is not logged
    /// as a change to sync.
    /// </summary>
    private async Task<Node?> AuthenticateNodeAsync()
    {
        if (!Request.Headers.TryGetValue(SyncClient.HeaderNode, out var idHeader)) return null;
        if (!Request.Headers.TryGetValue(SyncClient.HeaderKey, out var key)) return null;
        if (!Guid.TryParse(idHeader.ToString(), out var id)) return null;
        var node = await _db.Nodes.SingleOrDefaultAsync(n => n.Id == id && !n.IsDeleted);
        if (node is null || !_hasher.Verify(key.ToString(), node.SyncKeyHash)) return null;
        await _db.Nodes.Where(n => n.Id == id).ExecuteUpdateAsync(s => s.SetProperty(n => n.LastSeenUtc, DateTime.UtcNow));
        return node;
    }

    public sealed record RegisterTerminalRequest(string Code, string Name, Guid? BranchId);
}
