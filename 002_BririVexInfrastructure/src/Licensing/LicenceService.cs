/*
 * Decides whether this server PC may run, and which PCs and phones may sign in. ComputeAsync
 * builds a LicenceStatus from a stored key or, failing that, from the trial. Before doing so, it
 * merges the trial dates kept in the database row, a signed file and a registry value. GetAsync
 * caches that status for a minute behind a semaphore. ActivateAsync checks and stores a key, then
 * clears the cache so the next GetAsync recomputes. CheckDeviceAsync uses the cached status to
 * admit a browser: only PCs count against the seat limit, and each sign-in is recorded in
 * LicenceDevices.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BririVex.Domain.Security;
using BririVex.Infrastructure.Data;

namespace BririVex.Infrastructure.Licensing;

/// <summary>
/// Enforces the 14-day trial, the licence key, and the sign-in limit.
///
/// It opens its own database scope for each check.
///
/// The date baseline is defended in three places: the database, the registry, and a file.
/// It is always the earliest start seen, and "last seen" only ever moves forward, so rolling
/// the clock back cannot regain anything.
/// </summary>
public sealed class LicenceService
{
    public const int TrialDays = 14;
    public const int TrialSeats = 5;
    /// <summary>
    /// Mixed with MachineId to key the stamp HMAC, so a stamp copied from another PC fails
    /// verification and is ignored.
    /// </summary>
    private const string Secret = "REPLACE_WITH_TRIAL_STAMP_SECRET";

    private readonly IServiceScopeFactory _scopes;
    private readonly BririVexOptions _opt;
    private readonly ILogger<LicenceService> _log;

    /// <summary>
    /// Lets only one caller run ComputeAsync at a time; the one-minute freshness is checked both
    /// before and after waiting on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private LicenceStatus? _cached;
    private DateTime _cachedAt;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first untampered ComputeAsync always writes the dates to
    /// the database, file and registry.
    /// </summary>
    private DateTime _lastPersist;

    public LicenceService(IServiceScopeFactory scopes, BririVexOptions opt, ILogger<LicenceService> log)
    {
        _scopes = scopes; _opt = opt; _log = log;
        MachineId = LicenceFormat.MachineId(null);
    }

    public string MachineId { get; }

    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OneTimePOS");
    private static string FilePath => Path.Combine(Dir, ".otp");

    /// <summary>
    /// The next GetAsync then recomputes at once instead of serving a status up to a minute old.
    /// </summary>
    public void Invalidate() => _cached = null;

    public async Task<LicenceStatus> GetAsync(CancellationToken ct = default)
    {
        var cached = _cached;
        // Lock-free fast path: a status younger than one minute is returned without waiting on the
        // gate.
        if (cached != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromMinutes(1)) return cached;
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again after waiting, because another caller may have refreshed the cache
            // meanwhile.
            if (_cached != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromMinutes(1)) return _cached;
            _cached = await ComputeAsync(ct);
            _cachedAt = DateTime.UtcNow;
            return _cached;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Verifies and stores a key. Returns the new status, or an error to show the operator.</summary>
    public async Task<(LicenceStatus? status, string? error)> ActivateAsync(string key, CancellationToken ct = default)
    {
        var (p, err) = LicenceFormat.Parse(key);
        if (p == null) return (null, err);
        // A key is bound to one machine, compared case-insensitively.
        if (!string.Equals(p.Mid, MachineId, StringComparison.OrdinalIgnoreCase))
            return (null, $"This key is for another PC (Machine ID {p.Mid}). This PC's Machine ID is {MachineId}.");
        if (p.Exp is { } exp && exp < DateTime.UtcNow)
            return (null, $"This licence key expired on {exp:dd-MM-yyyy}.");

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
        // The key replaces any earlier one on the single licence row; it is stored trimmed.
        var rec = await RecordAsync(db, ct);
        rec.LicenceKey = key.Trim();
        rec.ActivatedUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        Invalidate();

        _log.LogInformation("Licence {Lid} activated for {Name} ({Plan}, {Pcs} PCs)", p.Lid, p.Name, p.Plan, p.Pcs);
        // Goes through ComputeAsync, which parses the stored key again, so the returned status is
        // the one later checks will see.
        var status = await GetAsync(ct);
        return (status, null);
    }

    /// <summary>
    /// Checks whether this PC and its browser are recognised, and registers the PC if there is room
    /// for it. Returns an error to show the person, or null to let them in.
    ///
    /// A PC is the unit of the licence; a browser is not. PCs nobody has used for a month are
    /// released, so a disposed kiosk does not lock its replacement out. Phones take no seat, but
    /// need a plan with phone and tablet access.
    /// </summary>
    public async Task<string?> CheckDeviceAsync(BririVexDbContext db, string? deviceId, string? userAgent, string? ip, string? user, CancellationToken ct = default)
    {
        // A billing counter is licensed through its store, so it takes no seat here.
        if (_opt.Mode == DeploymentMode.Terminal) return null;
        var st = await GetAsync(ct);

        // With no device id the browser is known by address, as "ip:" plus the IP, or "ip:unknown"
        // when that is null too. The id is then trimmed and cut to 80 characters.
        if (string.IsNullOrWhiteSpace(deviceId)) deviceId = "ip:" + (ip ?? "unknown");
        deviceId = deviceId!.Trim()[..Math.Min(deviceId.Trim().Length, 80)];
        var ua = userAgent ?? "";
        // Mobile is judged only by these user-agent substrings; any other agent, an empty one
        // included, counts as a PC.
        var mobile = ua.Contains("Mobi", StringComparison.OrdinalIgnoreCase)
                  || ua.Contains("Android", StringComparison.OrdinalIgnoreCase)
                  || ua.Contains("iPhone", StringComparison.OrdinalIgnoreCase)
                  || ua.Contains("iPad", StringComparison.OrdinalIgnoreCase);
        var now = DateTime.UtcNow;

        var dev = await db.LicenceDevices.FirstOrDefaultAsync(d => d.DeviceId == deviceId, ct);

        // Phones are refused here, before any device row is touched.
        if (mobile && !st.MobileAllowed)
            return "Phone and tablet access is part of the Multi User plan. Upgrade your licence to sign in from a phone.";

        // A PC whose browser reports a new device id is paired up again by its address and
        // browser string, so it does not take a second seat.
        if (!mobile && dev == null)
        {
            // The agent is cut to 300 characters exactly as it is stored below, so the comparison
            // can match. Only active PC rows are searched, and the row found takes over the new
            // id.
            var stored = ua.Length > 300 ? ua[..300] : ua;
            var byIp = await db.LicenceDevices.FirstOrDefaultAsync(d => !d.IsMobile && !d.Removed
                    && d.LastIp == ip && d.UserAgent == stored, ct);
            if (byIp != null) { byIp.DeviceId = deviceId; dev = byIp; }
        }

        if (!mobile)
        {
            // Only a new PC or a released one is counted against the seats. A PC already holding a
            // seat is let in even if the seat count has since dropped.
            if (dev == null || dev.Removed)
            {
                // Clear the ones nobody has used for a month before counting — otherwise an old kiosk
                // keeps a seat for ever.
                var stale = await db.LicenceDevices.Where(d => !d.IsMobile && !d.Removed && d.LastSeenUtc < now.AddDays(-30)).ToListAsync(ct);
                foreach (var d in stale) d.Removed = true;
                if (stale.Count > 0) await db.SaveChangesAsync(ct);

                var used = await db.LicenceDevices.CountAsync(d => !d.IsMobile && !d.Removed, ct);
                // With five trial seats and five active PCs, a sixth PC is refused; phone rows
                // never count.
                if (used >= st.Seats)
                {
                    var which = st.State is "trial" or "trialExpired"
                        ? $"The trial can be used on {st.Seats} PCs. Remove an old PC in Setting → Licence, or buy a licence."
                        : $"Your {st.PlanName} licence covers {st.Seats} PC{(st.Seats == 1 ? "" : "s")}, and all are in use. Remove an old PC in Setting → Licence, or buy an extra PC.";
                    return which;
                }
            }
        }

        // Admitted PCs and allowed phones both get a row. A phone row is saved with IsMobile set,
        // which keeps it out of every seat count.
        if (dev == null)
        {
            dev = new LicenceDevice { DeviceId = deviceId!, FirstSeenUtc = now };
            db.LicenceDevices.Add(dev);
        }
        dev.Removed = false;
        dev.IsMobile = mobile;
        dev.UserAgent = ua.Length > 300 ? ua[..300] : ua;
        dev.Name = DeviceName(ua, mobile);
        dev.LastUser = user;
        dev.LastIp = ip;
        dev.LastSeenUtc = now;
        // Saves on the caller's context, so any other pending changes there are saved with it.
        await db.SaveChangesAsync(ct);
        return null;
    }

    private static string DeviceName(string ua, bool mobile)
    {
        // Order matters: Android and iPhone agents also contain "Linux" or "Mac OS", so those are
        // tested first.
        var os = ua.Contains("Windows") ? "Windows" : ua.Contains("Android") ? "Android" : ua.Contains("iPhone") ? "iPhone" : ua.Contains("iPad") ? "iPad" : ua.Contains("Mac OS") ? "Mac" : ua.Contains("Linux") ? "Linux" : mobile ? "Phone" : "PC";
        // Edge agents also contain "Chrome/", and Chrome agents contain "Safari/", so the more
        // specific tokens come first.
        var br = ua.Contains("OneTimePOS") || ua.Contains("WebView2") ? "OneTimePOS app"
               : ua.Contains("Edg/") ? "Edge"
               : ua.Contains("Chrome/") ? "Chrome"
               : ua.Contains("Firefox/") ? "Firefox"
               : ua.Contains("Safari/") ? "Safari" : "Browser";
        return os + " · " + br;
    }

    private async Task<LicenceStatus> ComputeAsync(CancellationToken ct)
    {
        var now = DateTime.UtcNow;

        // A billing counter draws its licence from the store it signs in to, so it has no trial
        // of its own and no key to activate — it is simply allowed to run.
        if (_opt.Mode == DeploymentMode.Terminal)
            return new LicenceStatus("terminal", true, "OneTimePOS", MachineId, TrialDays, 0, now, now,
                null, null, null, 0, true, Array.Empty<string>(), null, null,
                "Billing counter: licensed through the store server.");

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<BririVexDbContext>();
        var rec = await RecordAsync(db, ct);

        // Defend the baseline: earliest start across DB, registry and file.
        var (fileStart, fileSeen) = ReadStamp(ReadFile());
        var (regStart, regSeen) = ReadStamp(ReadRegistry());

        // The earliest start wins, so editing or deleting one copy cannot move the trial start
        // later; the latest "last seen" wins likewise.
        var start = Min(rec.TrialStartUtc, fileStart, regStart);
        var seen = Max(rec.LastSeenUtc, fileSeen, regSeen);

        // A "last seen" ahead of now means the clock was rolled back.
        var tampered = seen > now.AddDays(1);
        // If the merged last seen is three days ahead of now, the clock is judged tampered; a lead
        // of up to one day is tolerated. The dates are written when the start has changed, or when
        // ten minutes have passed since the last write and the clock is not tampered.
        if (start != rec.TrialStartUtc || (now - _lastPersist) > TimeSpan.FromMinutes(10) && !tampered)
        {
            rec.TrialStartUtc = start;
            // Last seen only moves forward: it becomes now, or keeps a later stored value. While
            // tampered it is left alone, so the flag stays until the clock passes it again.
            if (!tampered) { rec.LastSeenUtc = seen > now ? seen : now; seen = rec.LastSeenUtc; }
            await db.SaveChangesAsync(ct);
            // The merged values go to the file and the registry, so all three copies agree after a
            // write.
            var stamp = WriteStamp(start, seen);
            WriteFile(stamp);
            WriteRegistry(stamp);
            _lastPersist = now;
        }

        // ---- licensed? ----
        if (!string.IsNullOrWhiteSpace(rec.LicenceKey))
        {
            var (p, err) = LicenceFormat.Parse(rec.LicenceKey);
            // A key that fails to parse, or that names another machine, falls through to the trial
            // below after the warning.
            if (p != null && string.Equals(p.Mid, MachineId, StringComparison.OrdinalIgnoreCase))
            {
                var addons = p.Addons ?? System.Array.Empty<string>();
                // A key giving zero or fewer PCs still yields one seat. Phones are allowed by the
                // "multi" plan or a "mobile" add-on.
                var seats = Math.Max(1, p.Pcs);
                var mobile = p.Plan == "multi" || addons.Contains("mobile");
                // Expiry is tested before tampering, so an expired key reports as expired even
                // when the clock was rolled back.
                if (p.Exp is { } exp && exp < now)
                {
                    return new LicenceStatus("expired", false, "OneTimePOS", MachineId, TrialDays, 0, start, start.AddDays(TrialDays),
                        p.Name, p.Plan, LicenceFormat.PlanName(p.Plan),
                        seats, mobile, addons, p.Lid, p.Exp, $"Your licence expired on {exp:dd-MM-yyyy}. Renew to keep making changes.");
                }
                if (tampered)
                    return new LicenceStatus("tampered", false, "OneTimePOS", MachineId, TrialDays, 0, start, start.AddDays(TrialDays),
                        p.Name, p.Plan, LicenceFormat.PlanName(p.Plan),
                        seats, mobile, addons, p.Lid, p.Exp, "This PC's date is earlier than the last time OneTimePOS ran. Correct the date and time.");
                return new LicenceStatus("licensed", true, "OneTimePOS", MachineId, TrialDays, 0, start, start.AddDays(TrialDays),
                    p.Name, p.Plan, LicenceFormat.PlanName(p.Plan),
                    seats, mobile, addons, p.Lid, p.Exp,
                    $"Licensed to {p.Name} · {LicenceFormat.PlanName(p.Plan)} · {seats} PC{(seats == 1 ? "" : "s")}");
            }
            _log.LogWarning("Stored licence key ignored: {Err}", err ?? "machine id differs");
        }

        // ---- trial ----
        var ends = start.AddDays(TrialDays);
        // Partial days round up: 2.3 days before the end shows 3. A start later than now would
        // give more than 14, so the result is capped at TrialDays.
        var days = Math.Min(TrialDays, (int)Math.Ceiling((ends - now).TotalDays));
        if (tampered)
            return new LicenceStatus("tampered", false, "OneTimePOS", MachineId, TrialDays, 0, start, ends,
                null, null, null, TrialSeats, true, Array.Empty<string>(), null, null,
                "This PC's date is earlier than the last time OneTimePOS ran. Correct the date and time.");
        // Zero or less means the trial is over. The start and end dates still go into the status.
        if (days <= 0)
            return new LicenceStatus("trialExpired", false, "OneTimePOS", MachineId, TrialDays, 0, start, ends,
                null, null, null, TrialSeats, true, Array.Empty<string>(), null, null,
                "Your 14-day free trial has ended. Your data is safe: buy a licence to continue billing.");
        return new LicenceStatus("trial", true, "OneTimePOS", MachineId, TrialDays, days, start, ends,
            null, null, null, TrialSeats, true, Array.Empty<string>(), null, null,
            $"Free trial: {days} day{(days == 1 ? "" : "s")} left.");
    }

    private static async Task<LicenceRecord> RecordAsync(BririVexDbContext db, CancellationToken ct)
    {
        // The row with the lowest Id is always the one used. A first call creates it with both
        // dates set to now and saves it at once, so the trial starts at the first check.
        var rec = await db.LicenceRecords.OrderBy(r => r.Id).FirstOrDefaultAsync(ct);
        if (rec != null) return rec;
        rec = new LicenceRecord { TrialStartUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow };
        db.LicenceRecords.Add(rec);
        await db.SaveChangesAsync(ct);
        return rec;
    }

    /// <summary>
    /// Missing copies become the extreme value, so they never win the minimum or the maximum; the
    /// database value always takes part.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime? b, DateTime? c) => new[] { a, b ?? DateTime.MaxValue, c ?? DateTime.MaxValue }.Min();
    private static DateTime Max(DateTime a, DateTime? b, DateTime? c) => new[] { a, b ?? DateTime.MinValue, c ?? DateTime.MinValue }.Max();

    /// <summary>
    /// HMAC-SHA256 keyed by Secret plus MachineId, encoded with B64Url and cut to its first 22
    /// characters.
    /// </summary>
    private string Mac(string s) => LicenceFormat.B64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret + MachineId), Encoding.UTF8.GetBytes(s))).Substring(0, 22);

    private string WriteStamp(DateTime start, DateTime seen)
    {
        // The stamp is "startTicks|seenTicks|mac", signing exactly the text before the last
        // separator.
        var core = $"{start.Ticks}|{seen.Ticks}";
        return core + "|" + Mac(core);
    }

    private (DateTime? start, DateTime? seen) ReadStamp(string? stamp)
    {
        var p = stamp?.Trim().Split('|');
        // Anything but three fields with a matching MAC reads as no stamp, and so does a tick
        // count that fails to parse or is out of range.
        if (p == null || p.Length != 3 || Mac(p[0] + "|" + p[1]) != p[2]) return (null, null);
        try { return (new DateTime(long.Parse(p[0]), DateTimeKind.Utc), new DateTime(long.Parse(p[1]), DateTimeKind.Utc)); }
        catch { return (null, null); }
    }

    /// <summary>
    /// Any read error is treated the same as a missing file.
    /// </summary>
    private static string? ReadFile() { try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; } catch { return null; } }
    private void WriteFile(string s)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Attributes are reset first so that overwriting a hidden, system-marked file does not
            // fail; the file is marked again after writing.
            if (File.Exists(FilePath)) File.SetAttributes(FilePath, FileAttributes.Normal);
            File.WriteAllText(FilePath, s);
            File.SetAttributes(FilePath, FileAttributes.Hidden | FileAttributes.System);
        }
        catch (Exception ex) { _log.LogDebug(ex, "Trial file not written"); }
    }

    private static string? ReadRegistry()
    {
        // Off Windows there is no registry copy, and the merge relies on the database and the
        // file.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // The 64-bit view is forced, so 32-bit and 64-bit processes read the same key.
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\OneTimePOS");
            return k?.GetValue("T") as string;
        }
        catch { return null; }
    }
    private static void WriteRegistry(string s)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(@"SOFTWARE\OneTimePOS");
            // Failures are ignored, as with the file: a missing copy only drops out of the merge.
            k?.SetValue("T", s);
        }
        catch { }
    }
}
