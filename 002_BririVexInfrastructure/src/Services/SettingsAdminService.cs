/*
 * Reads and writes setting rows that belong to one company, are keyed by setting key, may carry a
 * branch, and have no node. SettingsCatalog decides which keys belong to a screen and supplies
 * validation, normalisation and defaults. Listing merges the company and branch values into
 * display rows with secrets masked. Saving first checks every submitted value into a pending list,
 * then loads the matching rows, changes, removes, restores or adds them, and commits everything in
 * one SaveChangesAsync call. GetAsync resolves a single key with the same precedence as the
 * listing.
 */
using Microsoft.EntityFrameworkCore;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Services;

public sealed class SettingsAdminService
{
    private readonly BririVexDbContext _db;

    public SettingsAdminService(BririVexDbContext db) => _db = db;

    public sealed record Row(
        string Key, string Group, string Label, string Kind, string Help,
        string[]? Options, bool BranchOverride, decimal? Min, decimal? Max,
        string Default, string? CompanyValue, string? BranchValue,
        string Effective, bool HasValue);

    /// <summary>
    /// The editable rows for one settings screen, each carrying the
    /// value stored at company level and the effective (branch-overridden) value.
    /// Secret values are returned blank with only <see cref="Row.HasValue"/> set.
    /// </summary>
    public async Task<List<Row>> ListAsync(Guid companyId, string screen, Guid? branchId)
    {
        // Catalog order decides row order, and a screen with no definitions yields an empty list.
        var defs = SettingsCatalog.All.Where(d => d.Screen == screen).ToList();
        var keys = defs.Select(d => d.Key).ToList();

        // One query fetches both the company and the branch rows for every key, so each key is
        // then resolved in memory.
        var rows = await _db.Settings.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.NodeId == null && keys.Contains(s.Key))
            .ToListAsync();

        return defs.Select(d =>
        {
            var companyVal = rows.FirstOrDefault(r => r.Key == d.Key && r.BranchId == null)?.Value;
            // Without a branch, branch rows are ignored, so the effective value falls back to the
            // company value and then to the default.
            var branchVal = branchId is null ? null
                : rows.FirstOrDefault(r => r.Key == d.Key && r.BranchId == branchId)?.Value;

            // For example, a branch value "5" over a company value "3" gives "5"; with neither
            // stored, the catalog default is used. A stored empty string is not null, so it wins
            // over the default.
            var eff = branchVal ?? companyVal ?? d.Default;
            var secret = d.Kind == SettingKind.Secret;
            // A secret cleared to "" reports HasValue false, the same as one that was never set.
            bool has = !string.IsNullOrEmpty(companyVal) || !string.IsNullOrEmpty(branchVal);

            return new Row(
                d.Key, d.Group, d.Label, d.Kind.ToString(), d.Help, d.Options, d.BranchOverride, d.Min, d.Max,
                secret ? "" : d.Default,
                secret ? null : companyVal,
                secret ? null : branchVal,
                secret ? "" : eff,
                has);
        }).ToList();
    }

    /// <summary>Persist a submitted form. Returns an error message, or null on success.</summary>
    public async Task<string?> SaveAsync(Guid companyId, string screen, Guid? branchId,
        IDictionary<string, string?> values, IEnumerable<string>? clearSecrets = null)
    {
        // Validate and normalise every submitted value first, so a bad field
        // can't leave the table half-updated.
        var pending = new List<(SettingDef Def, string? Value)>();

        foreach (var (key, raw) in values)
        {
            var def = SettingsCatalog.Find(key);
            // Returning on the first bad key or scope means nothing has been written yet.
            if (def is null || def.Screen != screen) return $"Unknown setting '{key}'.";
            if (branchId != null && !def.BranchOverride)
                return $"{def.Label} can only be set for the whole company.";

            // A returned secret arrives blank when the screen deliberately doesn't
            // show it, so blank means "leave it alone", never "wipe it".
            if (def.Kind == SettingKind.Secret && string.IsNullOrEmpty(raw)) continue;

            // At company scope a null value is skipped, so the stored company value stays
            // unchanged.
            if (raw is null)
            {
                // At branch scope, "default" means remove the override.
                if (branchId != null) pending.Add((def, null));
                continue;
            }

            // The normalised form is stored, so equal inputs written differently compare equal on
            // the next save.
            var (norm, err) = SettingsCatalog.Normalise(def, raw);
            if (err != null) return err;
            pending.Add((def, norm));
        }

        // Explicit clears of stored secrets.
        foreach (var key in clearSecrets ?? Enumerable.Empty<string>())
        {
            var def = SettingsCatalog.Find(key);
            if (def is null || def.Kind != SettingKind.Secret || def.Screen != screen)
                return $"Unknown secret '{key}'.";
            // A cleared secret is stored as an empty string, not removed, so its row survives and
            // ListAsync shows it as unset.
            pending.Add((def, ""));
        }

        var keys = pending.Select(p => p.Def.Key).ToList();
        // Only rows at exactly this scope are loaded, so a branch save never touches company rows,
        // and a company save never touches branch rows.
        var existing = await _db.Settings
            .Where(s => s.CompanyId == companyId && s.NodeId == null && s.BranchId == branchId && keys.Contains(s.Key))
            .ToListAsync();

        // A soft-deleted row still holds the pair's unique index, so re-saving after
        // a Delete must restore it rather than insert a second row.
        var deleted = await _db.Settings.IgnoreQueryFilters()
            .Where(s => s.CompanyId == companyId && s.NodeId == null && s.BranchId == branchId
                     && keys.Contains(s.Key) && s.IsDeleted)
            .ToListAsync();

        foreach (var (def, value) in pending)
        {
            var row = existing.FirstOrDefault(s => s.Key == def.Key);

            // A null value only comes from a branch reset, so the override is removed and the
            // company value applies again.
            if (value is null)
            {
                if (row != null) _db.Settings.Remove(row);
                continue;
            }

            if (row is null)
            {
                row = deleted.FirstOrDefault(s => s.Key == def.Key);
                // A restored row takes the new value, and no Add is issued for it.
                if (row != null) { row.IsDeleted = false; row.Value = value; continue; }

                _db.Settings.Add(new Setting
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    Key = def.Key,
                    Value = value
                });
            }
            else if (row.Value != value)
            {
                row.Value = value;
            }
        }

        // All additions, removals and restorations are committed together in a single call.
        await _db.SaveChangesAsync();
        return null;
    }

    /// <summary>One effective value by key (branch override beats company). Nullable defaults handled by callers.</summary>
    public async Task<string?> GetAsync(Guid companyId, string key, Guid? branchId = null)
    {
        // Rows for every branch of the key come back, and the one matching the requested branch is
        // picked in memory.
        var rows = await _db.Settings.AsNoTracking()
            .Where(s => s.CompanyId == companyId && s.Key == key && s.NodeId == null)
            .ToListAsync();

        string? v = branchId is null
            ? null
            : rows.FirstOrDefault(r => r.BranchId == branchId)?.Value;

        // The catalog default is the last fallback, so null is returned only when DefaultOf itself
        // gives null.
        v ??= rows.FirstOrDefault(r => r.BranchId == null)?.Value
              ?? SettingsCatalog.DefaultOf(key);

        return v;
    }
}
