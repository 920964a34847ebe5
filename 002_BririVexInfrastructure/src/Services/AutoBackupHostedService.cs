/*
 * Runs a hosted background loop that waits two minutes after start-up, then checks once an hour.
 * Each pass opens a fresh DI scope, finds the first non-deleted company and reads its backup
 * settings. If daily backup is on and no listed backup has today's local date, the pass creates
 * one, prunes to the kept count and logs the file name. Cancellation ends the loop quietly, and
 * any other failure is logged as a warning and retried an hour later.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

/// <summary>
/// Takes one database backup per day automatically when the admin has
/// backup.autoDaily enabled, then prunes to backup.keepCount. Checks hourly.
/// </summary>
public sealed class AutoBackupHostedService(
    IServiceScopeFactory scopes,
    ILogger<AutoBackupHostedService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // let the app settle first
        try { await Task.Delay(TimeSpan.FromMinutes(2), stop); }
        catch (OperationCanceledException) { return; }

        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var scope = scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
                var companyId = await db.Companies.IgnoreQueryFilters()
                    .Where(c => !c.IsDeleted).Select(c => c.Id).FirstOrDefaultAsync(stop);
                if (companyId != Guid.Empty)
                {
                    var settings = new SettingsAdminService(db);
                    // Only a value bool.TryParse accepts as true, such as "true" in any case,
                    // turns backups on, and a missing or unparsable setting counts as off.
                    var enabled = bool.TryParse(
                        await settings.GetAsync(companyId, "backup.autoDaily"), out var b) && b;
                    var backup = scope.ServiceProvider.GetRequiredService<BackupService>();
                    // Dates compare in local time, so a backup made at 23:30 local time counts for
                    // that day even when its UTC date is the next one.
                    if (enabled && !backup.List().Any(f => f.CreatedUtc.ToLocalTime().Date == DateTime.Now.Date))
                    {
                        var file = await backup.CreateAsync(auto: true, companyId, null, ct: stop);
                        var keep = int.TryParse(await settings.GetAsync(companyId, "backup.keepCount"), out var n) ? n : 30;
                        backup.Prune(keep);
                        log.LogInformation("Automatic backup created: {File}", file.Name);
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Automatic backup failed."); }

            try { await Task.Delay(TimeSpan.FromHours(1), stop); }
            catch (OperationCanceledException) { break; }
        }
    }
}
