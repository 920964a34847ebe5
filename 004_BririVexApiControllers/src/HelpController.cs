/*
 * Reports how this server can be reached on the local network and changes the Windows settings
 * that decide it. Connect lists IPv4 URLs from live physical adapters. Network, Firewall and
 * MakePrivate all finish by calling StatusAsync, which combines the firewall rule read back
 * through netsh with the connection profiles from PowerShell into one NetStatus with advice. The
 * two write endpoints first check for Windows and administrator rights, then run programs through
 * RunAsync, which merges stdout and stderr and turns any failure into code -1. The port and rule
 * name come from the connection of the current request.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BririVex.Api.Security;
using BririVex.Domain.Security;

namespace BririVex.Api.Controllers;

/// <summary>Connection help, diagnostics, firewall and secure connect.</summary>
[ApiController]
[Authorize]
[Route("api/help")]
public sealed class HelpController : ControllerBase
{
    private readonly ILogger<HelpController> _log;
    public HelpController(ILogger<HelpController> log) => _log = log;

    /// <summary>
    /// Uses the local port this request arrived on and falls back to 5000 when LocalPort is 0.
    /// RuleName follows from it: port 5000 gives "OneTimePOS 5000", so delete, show and add all
    /// address the same per-port rule.
    /// </summary>
    private int Port => HttpContext.Connection.LocalPort > 0 ? HttpContext.Connection.LocalPort : 5000;
    private string RuleName => $"OneTimePOS {Port}";

    private const string NoRightsText =
        "This server is not running with administrator rights, so it cannot change Windows Firewall. " +
        "Install OneTimePOS with Setup (it runs as a Windows service), or allow the port in Windows Security → Firewall.";

    // ---------------------------------------------------------------- connect info

    /// <summary>Addresses counters and phones can point at.</summary>
    [HttpGet("connect")]
    public IActionResult Connect()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Where(n => !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                        !n.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => new { n.Name, a.Address }))
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !a.Address.ToString().StartsWith("169.254.")) // skip self-assigned
            .Select(a => new { network = a.Name, url = $"http://{a.Address}:{Port}" })
            .ToList();

        // The addresses list is empty when no adapter passes the filters.
        return Ok(new { machine = Environment.MachineName, port = Port, addresses });
    }

    // ---------------------------------------------------------------- network status

    /// <summary>Is another PC or a phone on this network able to reach this server?
    /// Two things have to be true on Windows: the port must be opened in Windows
    /// Firewall, and the network must be a Private one — a Public network keeps
    /// its own firewall locked and nothing else gets through.</summary>
    [HttpGet("network")]
    public async Task<IActionResult> Network() => Ok(await StatusAsync());

    /// <summary>Open or close remote access for this port. Needs administrator rights;
    /// without them it says so instead of pretending.</summary>
    [HttpPost("network/firewall")]
    [Permission("settings.terminals", PermissionAction.Edit)]
    public async Task<IActionResult> Firewall([FromBody] FirewallBody b)
    {
        if (!OperatingSystem.IsWindows()) return BadRequest(new { error = "Only on Windows." });
        // Returns 422 with the rights explanation when the process is neither SYSTEM nor an
        // administrator.
        if (!CanManage()) return UnprocessableEntity(new { error = NoRightsText });

        // Always clear our rule first so switching off or re-adding never leaves two.
        await RunAsync("netsh", "advfirewall firewall delete rule name=\"" + RuleName + "\"");

        // When Allow is false only the delete above has run, so the rule is gone. The delete's
        // result is not checked, so a missing rule does not stop the request.
        if (b.Allow)
        {
            // Public profile only when someone explicitly asks, because a café or hotel
            // network announces itself as Public and there is usually no one for a
            // counter to point at.
            var profiles = b.IncludePublic ? "private,domain,public" : "private,domain";
            // desc holds stdout followed by stderr, and it is trimmed into the error message on a
            // nonzero exit.
            var (code, desc) = await RunAsync("netsh",
                $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP " +
                $"localport={Port} profile={profiles} description=\"OneTimePOS: counters and phones on the shop network\"");
            if (code != 0) return UnprocessableEntity(new { error = "Windows did not accept the firewall rule: " + desc.Trim() });
        }

        // Both opening and closing are logged at warning level, and the response carries freshly
        // read status.
        _log.LogWarning("Network access {State} for port {Port} (public: {Public}) by {User}",
            b.Allow ? "opened" : "closed", Port, b.IncludePublic, User.Identity?.Name);
        return Ok(await StatusAsync());
    }

    /// <summary>
    /// IncludePublic defaults to false, so a body with only Allow opens the private and domain
    /// profiles.
    /// </summary>
    public sealed record FirewallBody(bool Allow, bool IncludePublic = false);

    /// <summary>Mark the network OneTimePOS is running on as Private, so an
    /// already-open firewall rule can actually be used. Removes the root cause
    /// instead of explaining it.</summary>
    [HttpPost("network/private")]
    [Permission("settings.terminals", PermissionAction.Edit)]
    public async Task<IActionResult> MakePrivate([FromBody] PrivateBody b)
    {
        if (!OperatingSystem.IsWindows()) return BadRequest(new { error = "Only on Windows." });
        if (!CanManage()) return UnprocessableEntity(new { error = NoRightsText });

        // Only touch an interface the listed profiles already describe — never guess.
        var nets = await NetworksAsync();
        // Index must match an InterfaceIndex listed right now. If NetworksAsync returned an empty
        // list because PowerShell failed, every index is rejected.
        if (nets.All(n => n.Index != b.Index))
            return BadRequest(new { error = "That network is no longer connected." });

        // Index is an int, so only a number is placed into the PowerShell command.
        var (code, desc) = await RunAsync("powershell.exe",
            $"-NoProfile -NonInteractive -Command \"Set-NetConnectionProfile -InterfaceIndex {b.Index} -NetworkCategory Private\"");
        if (code != 0)
            return UnprocessableEntity(new { error = "Windows did not change the network: " + desc.Trim() });

        _log.LogWarning("Network interface {Index} set to Private by {User}", b.Index, User.Identity?.Name);
        return Ok(await StatusAsync());
    }

    public sealed record PrivateBody(int Index);

    // ---------------------------------------------------------------- diagnostics

    private static bool CanManage()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var id = WindowsIdentity.GetCurrent();
        // True for the SYSTEM account, as when run as a service, or for a member of the
        // Administrators role.
        return id.IsSystem || new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public sealed record NetStatus(bool Windows, bool CanManage, int Port, string RuleName,
        bool RuleExists, bool RuleEnabled, string[] RuleProfiles,
        List<NetProfile> Networks, bool Reachable, string Advice);

    public sealed record NetProfile(int Index, string Alias, string Name, string Category);

    private async Task<NetStatus> StatusAsync()
    {
        // Off Windows it reports Reachable as true, with no rule, no networks and empty advice.
        if (!OperatingSystem.IsWindows())
            return new NetStatus(false, false, Port, RuleName, false, false, Array.Empty<string>(),
                new(), true, "");

        var nets = await NetworksAsync();
        var (code, show) = await RunAsync("netsh", "advfirewall firewall show rule name=\"" + RuleName + "\"");
        // The rule counts as existing only when netsh exits with 0 and its output contains the
        // rule name.
        var exists = code == 0 && show.Contains(RuleName, StringComparison.OrdinalIgnoreCase);
        var enabled = exists && Field(show, "Enabled").Equals("Yes", StringComparison.OrdinalIgnoreCase);
        // A Profiles line of "Private,Domain" becomes ["Private", "Domain"]. It is empty when
        // there is no rule or no such field.
        var profiles = exists ? Field(show, "Profiles").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : Array.Empty<string>();
        bool any = profiles.Any(p => p.Equals("Any", StringComparison.OrdinalIgnoreCase));
        // Maps the profile category "DomainAuthenticated" to the rule's "Domain", and "Any" covers
        // every category. With profiles ["Private", "Domain"] and networks Private and Public,
        // Public is not covered, so reachable is false.
        bool covers(string cat) => any || profiles.Any(p => p.Equals(cat == "DomainAuthenticated" ? "Domain" : cat, StringComparison.OrdinalIgnoreCase));

        // Reachable only when the port is open AND every active network is covered.
        var reachable = exists && enabled && nets.Count > 0 && nets.All(n => covers(n.Category));

        // Advice is checked in order: closed or disabled rule, then reachable, then the first
        // Public network by name, otherwise the generic text. An open rule with no listed networks
        // also gets the generic text.
        var pub = nets.FirstOrDefault(n => n.Category == "Public");
        var advice = !exists || !enabled
            ? "The port is closed: other PCs and phones cannot connect. Turn on network access."
            : reachable ? "Other PCs and phones on the same network can connect."
            : pub != null
              ? $"Windows treats “{pub.Name}” as a Public network, where the port stays closed. Mark it as Private (shop network) or also allow on public networks."
              : "The port is open, but not for the network this PC is on.";

        return new NetStatus(true, CanManage(), Port, RuleName, exists, enabled, profiles, nets, reachable, advice);
    }

    /// <summary>
    /// Splits on '\n' and compares the text before the first colon. "Enabled:      Yes\r" yields
    /// "Yes" because Trim also removes the '\r'. It returns "" when the field is absent, which
    /// makes enabled false and profiles empty.
    /// </summary>
    private static string Field(string netshOutput, string name)
    {
        foreach (var line in netshOutput.Split('\n'))
        {
            var i = line.IndexOf(':');
            if (i > 0 && line[..i].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return line[(i + 1)..].Trim();
        }
        return "";
    }

    private static async Task<List<NetProfile>> NetworksAsync()
    {
        // Category is projected to a string so the JSON carries the category name, not its number.
        // ConvertTo-Json emits a single object for one profile and an array for several, and both
        // shapes are handled below.
        var (code, json) = await RunAsync("powershell.exe",
            "-NoProfile -NonInteractive -Command \"Get-NetConnectionProfile | Select-Object InterfaceIndex,InterfaceAlias,Name,@{n='Category';e={[string]$_.NetworkCategory}} | ConvertTo-Json -Compress\"");
        // A failed or empty run gives an empty list, which makes reachable false and makes
        // MakePrivate reject every index.
        if (code != 0 || string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            using var doc = JsonDocument.Parse(json.Trim());
            var items = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().ToList() : new List<JsonElement> { doc.RootElement };
            return items.Select(e => new NetProfile(
                e.GetProperty("InterfaceIndex").GetInt32(),
                e.GetProperty("InterfaceAlias").GetString() ?? "",
                e.GetProperty("Name").GetString() ?? "",
                e.GetProperty("Category").GetString() ?? "")).ToList();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>Run a program without pulling in a nuget package — only what ships with Windows.</summary>
    private static async Task<(int Code, string Output)> RunAsync(string file, string args)
    {
        // Any exception, such as a missing program or the timeout, becomes code -1 with the
        // exception message as the output.
        try
        {
            var psi = new ProcessStartInfo(file, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            // Both streams start draining before the wait, so a child that fills one pipe cannot
            // stall while nobody reads it.
            var outTask = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)); // a wedged netsh must not hang the request
            // After 20 seconds this throws OperationCanceledException; the child is ended and the
            // catch turns it into (-1, message).
            try { await p.WaitForExitAsync(cts.Token); }
            catch (OperationCanceledException) { p.Kill(true); throw; }
            var code = p.ExitCode;
            var output = await outTask;
            var errOut = await errTask;
            // Callers search and show stdout and stderr together, with stdout first.
            return (code, output + errOut);
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
