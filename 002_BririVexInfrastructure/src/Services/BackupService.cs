/*
 * Takes consistent backups of the live database, through SQL Server BACKUP or SQLite VACUUM INTO
 * depending on the configured provider. Every backup file lands in a folder resolved from
 * configuration or the SQLite file's location, named with a timestamp and an auto marker. List and
 * PathOf recognise only files matching that naming. Prune deletes the older automatic backups.
 * LastBackupUtcAsync combines the newest file time with the newest backup audit entry.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

public sealed record BackupFile(string Name, long SizeBytes, DateTime CreatedUtc, bool Auto);

/// <summary>
/// A backup copied while the database is in use is only useful if it restores,
/// so the engine's own mechanism does the copying: SQLite's VACUUM INTO and SQL
/// Server's BACKUP both produce a file that is true at the instant they run,
/// where copying the file with a file copy does not.
/// </summary>
public sealed class BackupService
{
    private readonly BririVexDbContext _db;
    private readonly IConfiguration _config;
    private readonly BririVexOptions _opt;
    private readonly IHostEnvironment _env;

    public BackupService(BririVexDbContext db, IConfiguration config, BririVexOptions opt, IHostEnvironment env)
    {
        _db = db; _config = config; _opt = opt; _env = env;
    }

    public bool IsSqlServer => _opt.DatabaseProvider.Equals("SqlServer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Where the backups go: the configured folder, else a "backup" folder beside
    /// the SQLite file or under the content root.
    /// </summary>
    public string Folder
    {
        get
        {
            var configured = _config["Backup:Folder"];
            if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);

            if (!IsSqlServer)
            {
                // A relative SQLite data source is resolved against the content root, so the
                // folder sits beside the actual database file.
                var file = new SqliteConnectionStringBuilder(_config.GetConnectionString("BririVex") ?? "").DataSource;
                // An in-memory database has no file to sit beside, so it falls through to the
                // content-root folder.
                if (!string.IsNullOrWhiteSpace(file) && file != ":memory:")
                {
                    var dir = Path.GetDirectoryName(Path.IsPathRooted(file) ? file : Path.GetFullPath(file, _env.ContentRootPath));
                    return Path.Combine(dir ?? _env.ContentRootPath, "backup");
                }
            }
            return Path.Combine(_env.ContentRootPath, "backup");
        }
    }

    public async Task<BackupFile> CreateAsync(bool auto, Guid? companyId, Guid? userId, CancellationToken ct = default)
    {
        var dir = Folder;
        Directory.CreateDirectory(dir);
        // The name carries local time to the second, so two backups in the same second and mode
        // get the same name.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var name = "OneTimePOS_" + stamp + (auto ? "_auto" : "") + (IsSqlServer ? ".bak" : ".db");
        var path = Path.Combine(dir, name);

        _db.Database.SetCommandTimeout(TimeSpan.FromMinutes(15));
        if (IsSqlServer)
        {
            // COPY_ONLY: this is a backup taken while the system is in use and
            // must not disturb the real recovery chain.
            var database = _db.Database.GetDbConnection().Database.Replace("]", "]]");
            await _db.Database.ExecuteSqlRawAsync(
                "BACKUP DATABASE [" + database + "] TO DISK = @p0 WITH COPY_ONLY, INIT, NAME = N'OneTimePOS backup'",
                new object[] { new SqlParameter("@p0", path) }, ct);
        }
        else
        {
            // VACUUM INTO takes the target as a string literal, so single quotes in the path are
            // doubled.
            await _db.Database.ExecuteSqlRawAsync("VACUUM INTO '" + path.Replace("'", "''") + "'", ct);
        }

        // An audit entry is written only when a company is given, and LastBackupUtcAsync reads
        // these entries.
        if (companyId is { } cid)
        {
            _db.AuditLogs.Add(new AuditLog
            {
                CompanyId = cid, UserId = userId, AtUtc = DateTime.UtcNow,
                Action = auto ? "backup.auto" : "backup", Detail = name
            });
            await _db.SaveChangesAsync(ct);
        }

        var info = new FileInfo(path);
        // A file that cannot be found after the command reports size 0 rather than throwing.
        return new BackupFile(name, info.Exists ? info.Length : 0, DateTime.UtcNow, auto);
    }

    public List<BackupFile> List()
    {
        var dir = new DirectoryInfo(Folder);
        if (!dir.Exists) return new List<BackupFile>();
        // Newest first by file creation time, which is what LastBackupUtcAsync and Prune depend
        // on; any name containing "_auto" counts as automatic.
        return dir.EnumerateFiles("*_*.*")
            .Where(f => (f.Name.StartsWith("OneTimePOS_") || f.Name.StartsWith("BririVex_"))
                && f.Extension is ".db" or ".bak")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Select(f => new BackupFile(f.Name, f.Length, f.CreationTimeUtc, f.Name.Contains("_auto")))
            .ToList();
    }

    /// <summary>
    /// Files are only ever named from <see cref="List"/>, so a name from the
    /// client has to be one of those and nothing else — never a path.
    /// </summary>
    public string? PathOf(string name)
    {
        // Requiring the name to equal its own file name rejects anything carrying directory parts,
        // so the result stays inside Folder.
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name)
            || (!name.StartsWith("OneTimePOS_") && !name.StartsWith("BririVex_"))
            || (!name.EndsWith(".db") && !name.EndsWith(".bak"))) return null;
        var path = Path.Combine(Folder, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>When the last backup was taken. Null means the database has never
    /// been backed up — which is what the dashboard warns about.</summary>
    public async Task<DateTime?> LastBackupUtcAsync(CancellationToken ct = default)
    {
        // The later of the newest backup file and the newest backup audit entry.
        DateTime? fromFiles = null;
        // File-system errors are swallowed so the audit log can still supply a date.
        try { fromFiles = List().FirstOrDefault()?.CreatedUtc; }
        catch (IOException) { } catch (UnauthorizedAccessException) { }

        var entries = await _db.AuditLogs.AsNoTracking()
            .Where(a => a.Action == "backup" || a.Action == "backup.auto")
            .OrderByDescending(a => a.AtUtc).Select(a => (DateTime?)a.AtUtc)
            .FirstOrDefaultAsync(ct);

        // Whichever source exists is used; when both do, the later one wins.
        return fromFiles is null ? entries
            : entries is null ? fromFiles
            : (fromFiles > entries ? fromFiles : entries);
    }

    /// <summary>Keeps the newest N automatic backups; deletes the rest. Manual
    /// backups are never deleted here — those are the owner's.</summary>
    public int Prune(int keep)
    {
        var removed = 0;
        // At least one automatic backup always survives. With keep 3 and five automatic files, the
        // two oldest go; keep 0 still leaves the newest.
        foreach (var old in List().Where(b => b.Auto).Skip(Math.Max(1, keep)))
        {
            // A file that cannot be deleted is left in place and not counted.
            try { File.Delete(Path.Combine(Folder, old.Name)); removed++; }
            catch (IOException) { }
        }
        return removed;
    }
}
