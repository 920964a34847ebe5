/*
 * Stands in for the update server (update-server.example), which cannot be reached from here. It
 * serves version.json for the newest release file in a folder, worked out from that file itself:
 * the version from its name (Setup-1.4.0.exe gives 1.4.0), its size, its SHA-256, its date and
 * the lines of an optional notes file beside it (Setup-1.4.0.exe.txt), and serves the file for
 * download. Run it with
 *   dotnet run --project stubs/update-feed -- --urls http://127.0.0.1:5080 --Feed:Folder <folder>
 * and point the server at it with --Update:FeedUrl http://127.0.0.1:5080/version.json.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BririVex.Stubs.UpdateFeed;

/// <summary>The update feed: version.json and the release files it names.</summary>
public static class FeedServer
{
    /// <summary>A release file: a name ending in '-' and a dotted version before its extension.</summary>
    private static readonly Regex Release = new(@"-(\d+(?:\.\d+){1,3})\.[A-Za-z0-9]+$");

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The feed over the folder named by Feed:Folder, by default "releases" under the content root.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var folder = Path.GetFullPath(app.Configuration["Feed:Folder"] ?? Path.Combine(app.Environment.ContentRootPath, "releases"));

        app.MapGet("/version.json", async (HttpRequest req, CancellationToken ct) =>
        {
            var newest = Releases(folder).MaxBy(r => r.Version);
            if (newest is null) return Results.NotFound();
            var file = new FileInfo(Path.Combine(folder, newest.Name));
            string sha256;
            await using (var s = file.OpenRead()) sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(s, ct));
            var notes = file.FullName + ".txt";
            return Results.Json(new
            {
                version = newest.Version.ToString(),
                released = file.LastWriteTimeUtc.ToString("yyyy-MM-dd"),
                download = $"{req.Scheme}://{req.Host}/download/{Uri.EscapeDataString(file.Name)}",
                sha256,
                size = file.Length,
                notes = File.Exists(notes) ? (await File.ReadAllLinesAsync(notes, ct)).Where(l => l.Trim().Length > 0).ToArray() : [],
            });
        });

        // Only a release file of the folder is served, never another path.
        app.MapGet("/download/{name}", (string name) => Releases(folder).Any(r => r.Name == name)
            ? Results.File(Path.Combine(folder, name), "application/octet-stream", name)
            : Results.NotFound());
        return app;
    }

    private sealed record ReleaseFile(string Name, Version Version);

    private static IEnumerable<ReleaseFile> Releases(string folder)
    {
        if (!Directory.Exists(folder)) yield break;
        foreach (var name in Directory.EnumerateFiles(folder).Select(Path.GetFileName))
            if (Release.Match(name!) is { Success: true } m) yield return new ReleaseFile(name!, Version.Parse(m.Groups[1].Value));
    }
}
