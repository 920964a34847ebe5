/*
 * Serves an update status endpoint, a one-click install endpoint and a progress endpoint, all
 * reading the feed cache and install state held on the injected UpdateService. CheckAsync fetches
 * and parses the JSON feed and caches the result or the error for three hours; Get uses that
 * cache, while RunAsync always forces a refresh. Install calls Start, which claims the install
 * under a lock and runs RunAsync in the background. RunAsync downloads the installer while
 * updating Percent, checks its SHA-256 against the feed, then Launch hands the installer to a
 * scheduled task. Clients poll Progress to follow State; only errors move it to failed.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BririVex.Api.Security;

namespace BririVex.Api.Controllers;

/// <summary>
/// Checks for and installs updates from version.json.
/// </summary>
[ApiController]
[Route("api/update")]
[Authorize]
public sealed class UpdateController : ControllerBase
{
    private readonly UpdateService _updates;
    public UpdateController(UpdateService updates) => _updates = updates;

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] bool force, CancellationToken ct)
    {
        // A failed check does not fail the request: err comes back as the error field, and feed
        // may still hold the last good result, because a failed fetch keeps the previous _feed.
        var (feed, err) = await _updates.CheckAsync(force, ct);
        // Surface the Setup log tail so a failed install explains itself in the UI
        // (the web service can't see the elevated installer's stdout).
        string? lastLog = null;
        try
        {
            if (System.IO.File.Exists(UpdateService.LogPath))
            {
                var lines = await System.IO.File.ReadAllLinesAsync(UpdateService.LogPath, ct);
                // Only the final line of the log is shown; an empty file gives null.
                lastLog = lines.LastOrDefault();
            }
        }
        catch { /* best effort */ }
        // available goes through Newer, so a feed version that cannot be parsed counts as 0.0 and
        // is never newer.
        return Ok(new
        {
            current = UpdateService.Current,
            latest = feed?.Version,
            available = feed is not null && UpdateService.Newer(feed.Version, UpdateService.Current),
            released = feed?.Released,
            notes = feed?.Notes ?? [],
            size = feed?.Size ?? 0,
            error = err,
            state = _updates.State,
            percent = _updates.Percent,
            stateError = _updates.Error,
            canInstall = OperatingSystem.IsWindows(),
            lastLog = lastLog
        });
    }

    [HttpPost("install")]
    [Permission("settings.update", BririVex.Domain.Security.PermissionAction.Edit)]
    public IActionResult Install()
    {
        if (!OperatingSystem.IsWindows()) return BadRequest(new { error = "Updates install on Windows only." });
        // Start returns false while an earlier run is still downloading, verifying or installing,
        // which maps to 409. A 202 means the work continues in the background, and the caller
        // polls progress.
        return _updates.Start() ? Accepted(new { state = _updates.State }) : Conflict(new { error = "An update is already running." });
    }

    [HttpGet("progress")]
    public IActionResult Progress() => Ok(new
    {
        state = _updates.State,      // idle | downloading | verifying | installing | failed
        percent = _updates.Percent,
        error = _updates.Error,
        current = UpdateService.Current
    });
}

/// <summary>
/// Self-update from version.json: check, download, verify and install.
/// </summary>
public sealed class UpdateService
{
    private readonly IHttpClientFactory _http;
    private readonly ILogger<UpdateService> _log;

    /// <summary>The version this build was released as ("x.y.z"), stamped at build from the version tag.</summary>
    public static string Current { get; } = typeof(UpdateService).Assembly
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        .Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Sha256 is stored lowercased so it compares directly with the lowercase hex computed in
    /// RunAsync; Notes is empty when the feed has no notes array.
    /// </summary>
    public sealed record Feed(string Version, string Released, string Download, string Sha256, long Size, string[] Notes);
    public const string FeedUrl = "https://update-server.example/version.json";
    /// <summary>Where the feed is read from: the Update:FeedUrl setting, else <see cref="FeedUrl"/>.</summary>
    private readonly string _feedUrl;
    /// <summary>
    /// Together with _feedAt and _feedError this forms the cache; _feedAt is stamped after every
    /// attempt, success or failure, so a failed check is also cached for three hours.
    /// </summary>
    private Feed? _feed;
    private DateTime _feedAt;
    private string? _feedError;

    public UpdateService(IHttpClientFactory http, ILogger<UpdateService> log, IConfiguration config) { _http = http; _log = log; _feedUrl = config["Update:FeedUrl"] ?? FeedUrl; State = "idle"; }

    /// <summary>Fetch version.json (cached for three hours unless forced).</summary>
    public async Task<(Feed? Feed, string? Error)> CheckAsync(bool force, CancellationToken ct)
    {
        // On the very first call the time test already misses, because _feedAt starts at
        // DateTime.MinValue.
        if (!force && DateTime.UtcNow - _feedAt < TimeSpan.FromHours(3) && (_feed is not null || _feedError is not null))
            return (_feed, _feedError);
        try
        {
            using var c = _http.CreateClient();
            c.Timeout = TimeSpan.FromSeconds(15);
            var body = await c.GetStringAsync(_feedUrl + "?v=" + Current, ct);
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // GetProperty throws when version, released, download, sha256 or size is missing, and
            // GetInt64 throws when size is not an integer; such a feed lands in the catch like a
            // network error, and the previous _feed is kept.
            _feed = new Feed(
                r.GetProperty("version").GetString() ?? "",
                r.GetProperty("released").GetString() ?? "",
                r.GetProperty("download").GetString() ?? "",
                (r.GetProperty("sha256").GetString() ?? "").ToLowerInvariant(),
                r.GetProperty("size").GetInt64(),
                r.TryGetProperty("notes", out var n) ? n.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : []);
            _feedError = null;
        }
        catch (Exception ex)
        {
            // The user sees a fixed message; the real reason only goes to the log at Information
            // level.
            _feedError = "Could not check for updates (no internet?).";
            _log.LogInformation("Update check failed: {Msg}", ex.Message);
        }
        _feedAt = DateTime.UtcNow;
        return (_feed, _feedError);
    }

    /// <summary>Numeric compare of dotted versions (1.10.0 > 1.9.9).</summary>
    public static bool Newer(string latest, string current)
    {
        // Anything from the first hyphen on is dropped, so 1.2.0-beta compares as 1.2.0, and an
        // unparsable string becomes 0.0. Parts compare numerically, so 1.10.0 beats 1.9.9 because
        // 10 > 9. A missing part ranks lower, so 1.2 is older than 1.2.0.
        static Version P(string s) => Version.TryParse(s.Split('-')[0], out var v) ? v : new Version(0, 0);
        return P(latest) > P(current);
    }

    // ---- one-click install ------------------------------------------------------
    private const string TaskName = "OneTimePOS-Update";
    /// <summary>
    /// Machine-wide data folder holding the log read by Get and the downloaded installers under
    /// updates.
    /// </summary>
    private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OneTimePOS");
    /// <summary>Where the elevated installer keeps its output.</summary>
    public static string LogPath => Path.Combine(Dir, "update.log");
    /// <summary>
    /// Runs idle, downloading, verifying, installing, or failed from any step. Nothing resets
    /// installing, so later Start calls are refused for the life of this instance.
    /// </summary>
    public string State { get; private set; }
    public int Percent { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Download → verify → hand to Setup. False if one is already running.</summary>
    public bool Start()
    {
        lock (this)
        {
            // The check and the switch to downloading happen inside one lock, so two concurrent
            // Start calls cannot both launch RunAsync; a failed state allows a retry.
            if (State is "downloading" or "verifying" or "installing") return false;
            State = "downloading"; Percent = 0; Error = null;
        }
        // Fire and forget: RunAsync catches every exception itself and reports only through State
        // and Error.
        _ = Task.Run(RunAsync);
        return true;
    }

    private async Task RunAsync()
    {
        try
        {
            // Forced, so the install acts on a fresh feed rather than the cached one the UI
            // showed.
            var (feed, err) = await CheckAsync(true, CancellationToken.None);
            if (feed is null) throw new InvalidOperationException(err ?? "No update information.");
            // Only update-server.example downloads get installed — never a URL the feed points anywhere else.
            if (!Uri.TryCreate(feed.Download, UriKind.Absolute, out var src)
                || src.Scheme != "https" || !(src.Host.Equals("update-server.example", StringComparison.OrdinalIgnoreCase)
                    || src.Host.EndsWith(".update-server.example", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The update address is not on update-server.example.");
            // The version becomes part of the file name and the task command line, so only
            // letters, digits, dots and hyphens are accepted, which keeps slashes and quotes out
            // of both.
            if (!Regex.IsMatch(feed.Version, @"^[0-9A-Za-z.\-]+$"))
                throw new InvalidOperationException("The update version is not valid.");

            Directory.CreateDirectory(Path.Combine(Dir, "updates"));
            // Downloading the same version again overwrites the earlier file through File.Create.
            var file = Path.Combine(Dir, "updates", $"OneTimePOS-Setup-{feed.Version}.exe");

            using (var c = _http.CreateClient())
            {
                c.Timeout = TimeSpan.FromMinutes(30);
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
                // progress can be reported instead of buffering the whole installer.
                using var resp = await c.GetAsync(src, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                // Content-Length is used when the server sends it, else the feed size; e.g.
                // 40,000,000 of 80,000,000 bytes gives Percent 50. With neither, Percent stays 0.
                var total = resp.Content.Headers.ContentLength ?? feed.Size;
                await using var stream = await resp.Content.ReadAsStreamAsync();
                await using var dst = File.Create(file);
                var buf = new byte[81920];
                long done = 0; int n;
                while ((n = await stream.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    done += n;
                    Percent = total > 0 ? (int)(done * 100 / total) : 0;
                }
            }

            // The download streams are disposed by now, so every byte is flushed before the file
            // is reopened for hashing.
            State = "verifying";
            string hash;
            await using (var fs = File.OpenRead(file))
            {
                hash = Convert.ToHexString(await SHA256.HashDataAsync(fs)).ToLowerInvariant();
            }
            // Both sides are lowercase hex; an empty or wrong sha256 in the feed fails here, and
            // the downloaded file is deleted.
            if (hash != feed.Sha256)
            {
                File.Delete(file);
                throw new InvalidOperationException("The downloaded file is damaged (checksum differs). Try again.");
            }

            State = "installing";
            _log.LogWarning("Installing OneTimePOS {Version} from {File}", feed.Version, file);
            // Launch only schedules Setup and returns; no success state follows, so State stays
            // installing.
            Launch(file);
        }
        catch (Exception ex)
        {
            Error = ex.Message; State = "failed";
            _log.LogWarning(ex, "Update failed");
        }
    }

    /// <summary>Run Setup elevated, detached (own process group) so it survives this service restarting.</summary>
    private static void Launch(string setup)
    {
        if (!OperatingSystem.IsWindows()) throw new InvalidOperationException("Updates install on Windows only.");
        // A DIRECT Process.Start of Setup can't be detached: the service is a Windows
        // *service* (kernel job object), and the OS terminates the whole job when the
        // service stops — which it does at the very start of the upgrade — taking the
        // installer with it before it can copy, register the service, or write a log.
        // Run it via a one-shot scheduled task instead: the Task Scheduler (LocalSystem)
        // spawns Setup OUTSIDE the service's job, so it survives us being stopped.
        // Setup runs as SYSTEM at HIGHEST regardless of who's logged in. /F overwrites
        // any stale task. The task is never deleted; a fixed name just means the next
        // update overwrites it.
        var now = DateTime.Now.AddMinutes(1);
        // The start time is one minute ahead in local HH:mm. The escaped inner quotes keep a setup
        // path with spaces as one argument, followed by /upgrade.
        var createArgs = $"/Create /F /TN {TaskName} /SC ONCE /ST {now:HH:mm} /RU SYSTEM /RL HIGHEST " +
                         $"/TR \"\\\"{setup}\\\" /upgrade\"";
        // A nonzero exit code aborts with a message shown in the UI, and so does -1 from Run when
        // schtasks does not finish in time.
        var created = Run("schtasks.exe", createArgs);
        if (created != 0)
            throw new InvalidOperationException(
                "Could not start the installer. Run OneTimePOS as the installed service, " +
                "or install the update with Setup.");
        Run("schtasks.exe", $"/Run /TN {TaskName}");   // kick it off now; the minute trigger is the backstop
    }

    private static int Run(string exe, string args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var p = System.Diagnostics.Process.Start(psi)!;
        if (!p.WaitForExit(20000)) p.Kill(true);
        // Waits at most 20 seconds; a process still running then is ended and yields -1, which
        // Launch treats as a failure.
        return p.HasExited ? p.ExitCode : -1;
    }
}
