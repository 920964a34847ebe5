/*
 * Exposes two POST endpoints that work on a legacy SQL Server database named by a client-supplied
 * connection string. One lists that database's companies; the other runs an import with the chosen
 * options. Each request builds a new LegacyImportService over the injected context. Expected
 * database and argument failures become 400 responses carrying the exception message, and any
 * other exception propagates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BririVex.Api.Security;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Services;

namespace BririVex.Api.Controllers;

/// <summary>
/// Imports data from a legacy store database (the old BririVex, SQL Server) into
/// this database. Requires the <c>settings.import</c> permission.
/// </summary>
[ApiController]
[Authorize]
[Route("api/import/legacy")]
public sealed class ImportController : ControllerBase
{
    private readonly BririVexDbContext db;
    private readonly IRequestContext ctx;
    private readonly ILogger<ImportController> log;

    public ImportController(BririVexDbContext db, IRequestContext ctx, ILogger<ImportController> log)
    {
        this.db = db;
        this.ctx = ctx;
        this.log = log;
    }

    /// <summary>
    /// Request body for the companies call; the connection string is passed to the service
    /// unchanged.
    /// </summary>
    public sealed record ConnRequest(string ConnectionString);

    /// <summary>The companies found in the old database (to let the user pick).</summary>
    [HttpPost("companies")]
    [Permission("settings.import", PermissionAction.View)]
    public async Task<IActionResult> Companies(ConnRequest r)
    {
        try
        {
            // Only SqlException, ArgumentException and InvalidOperationException are caught below,
            // and all three share one error prefix.
            var list = await new LegacyImportService(db).FindCompaniesAsync(r.ConnectionString);
            return Ok(list);
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or ArgumentException or InvalidOperationException)
        {
            return BadRequest(new { error = "Cannot open the old BririVex database: " + ex.Message });
        }
    }

    /// <summary>Run the import.</summary>
    [HttpPost("run")]
    [Permission("settings.import", PermissionAction.Create)]
    public async Task<IActionResult> Run(LegacyImportOptions o, CancellationToken ct)
    {
        try
        {
            // The import goes into the caller's company and branch, with the request's cancellation
            // token.
            var result = await new LegacyImportService(db).ImportAsync(ctx.CompanyId!.Value, ctx.BranchId!.Value, o, ct);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            // Argument errors are returned without logging, unlike the database and operation
            // failures handled below.
            return BadRequest(new { error = ex.Message });
        }
        catch (Exception ex) when (ex is Microsoft.Data.SqlClient.SqlException or InvalidOperationException)
        {
            log.LogError(ex, "Legacy import failed");
            return BadRequest(new { error = "The import failed; the parts finished before it stay saved: " + ex.Message });
        }
    }
}
