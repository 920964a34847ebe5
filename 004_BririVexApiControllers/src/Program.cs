/*
 * Starts the BririVex server: reads appsettings.json and the command line (--urls sets the
 * listen address), registers the database, the services and the controllers, signs requests in
 * with bearer tokens, prepares the database and runs the background jobs of the chosen mode.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using BririVex.Api.Controllers;
using BririVex.Api.Security;
using BririVex.Infrastructure;
using BririVex.Infrastructure.Data;
using BririVex.Infrastructure.Licensing;
using BririVex.Infrastructure.Services;
using BririVex.Infrastructure.Services.Reports;
using BririVex.Infrastructure.Sync;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
var services = builder.Services;

// "Central" is the controllers' other name for Server; it is mapped before the section is bound.
if (string.Equals(cfg["BririVex:Mode"], "Central", StringComparison.OrdinalIgnoreCase)) cfg["BririVex:Mode"] = nameof(DeploymentMode.Server);
var options = cfg.GetSection("BririVex").Get<BririVexOptions>() ?? new BririVexOptions();
var auth = cfg.GetSection("Auth").Get<AuthOptions>() ?? new AuthOptions();
var connection = cfg.GetConnectionString("BririVex") ?? "Data Source=bririvex.db";
var sqlServer = string.Equals(options.DatabaseProvider, "SqlServer", StringComparison.OrdinalIgnoreCase);
// The node file sits beside the SQLite database (or in the content root for SQL Server).
var dataFolder = sqlServer ? builder.Environment.ContentRootPath
    : Path.GetDirectoryName(Path.GetFullPath(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(connection).DataSource, builder.Environment.ContentRootPath))!;
Directory.CreateDirectory(dataFolder);

services.AddSingleton(options);
services.AddSingleton(auth);
services.AddSingleton(NodeIdentity.Load(cfg, Path.Combine(dataFolder, "node.json")));
services.AddSingleton<HybridLogicalClock>();
services.AddSingleton<PasswordHasher>();
services.AddSingleton<TokenService>();
services.AddSingleton<LicenceService>();
services.AddSingleton<UpdateService>();
services.AddSingleton<SyncChangeInterceptor>();
services.AddSingleton<StockBalanceInterceptor>();
services.Configure<SyncOptions>(cfg.GetSection("Sync"));
services.AddMemoryCache();
services.AddHttpClient();
services.AddHttpContextAccessor();
services.AddScoped<IRequestContext, HttpRequestContext>();
services.AddDbContext<BririVexDbContext>((sp, o) =>
{
    if (sqlServer) o.UseSqlServer(connection); else o.UseSqlite(connection);
    o.AddInterceptors(sp.GetRequiredService<SyncChangeInterceptor>(), sp.GetRequiredService<StockBalanceInterceptor>());
});
foreach (var t in new[]
{
    typeof(SettingsService), typeof(SettingsAdminService), typeof(DocumentNumberService), typeof(DataSeeder),
    typeof(StockService), typeof(SalesPostingService), typeof(SalesAdminService), typeof(PurchasePostingService),
    typeof(VoucherPostingService), typeof(CashSessionService), typeof(StockAdjustmentService), typeof(StoresService),
    typeof(RepackService), typeof(SecurityAdminService), typeof(BackupService), typeof(ReportService),
    typeof(SyncEngine),
})
    services.AddScoped(t);
services.AddHostedService<AutoBackupHostedService>();
if (options.Mode == DeploymentMode.Terminal)
{
    services.AddSingleton<SyncClient>();
    services.AddHostedService(sp => sp.GetRequiredService<SyncClient>());
}

services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
{
    // Claims keep their short names: PermissionAttribute reads "role" as the role's id.
    o.MapInboundClaims = false;
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidateIssuer = false,
        ValidateAudience = false,
        IssuerSigningKey = auth.Key,
        NameClaimType = "name",
        RoleClaimType = "role",
    };
});
services.AddAuthorization();
// Non-nullable reference properties of request records are not implicitly required: optional
// fields such as the setup GSTIN may be left out.
services.AddControllers(o => o.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true).AddJsonOptions(o => o.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));

var app = builder.Build();

// The database is made when absent, then upgraded in place, in the order the upgraders expect.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
    await db.Database.EnsureCreatedAsync();
    await SchemaUpgrader.UpgradeAsync(db, app.Logger);
    // A counter's permission rows come from the server.
    if (options.Mode != DeploymentMode.Terminal) await PermissionUpgrader.EnsureAsync(db);
    await StockBalanceRebuilder.EnsureAsync(db);
}

app.UseAuthentication();
app.UseAuthorization();

// While the licence does not allow changes, every change is refused with its message; reads,
// setup, sign-in and the licence screen still answer.
app.Use(async (http, next) =>
{
    var path = http.Request.Path.Value ?? "";
    if (!HttpMethods.IsGet(http.Request.Method) && path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/setup", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase)
        && !path.StartsWith("/api/licence", StringComparison.OrdinalIgnoreCase))
    {
        var status = await http.RequestServices.GetRequiredService<LicenceService>().GetAsync(http.RequestAborted);
        if (!status.Allowed)
        {
            http.Response.StatusCode = 403;
            await http.Response.WriteAsJsonAsync(new { error = status.Message, licence = true });
            return;
        }
    }
    await next();
});

app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));
app.MapControllers();

app.Run();

/// <summary>The server's entry point; public so that tests can host it.</summary>
public partial class Program;
