/*
 * Tests the API's update check and installer download against release feeds. The first test starts
 * a real feed server on a free local port over a temp folder of installers. The second routes
 * every HTTP client of the host through an in-process handler whose version document points the
 * installer at a look-alike host. Together they check that the newest version, its size and its
 * notes are reported, that install is refused off Windows, and that an installer outside the
 * allowed update host is never requested.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BririVex.Api.Controllers;
using BririVex.Stubs.UpdateFeed;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace BririVex.Tests.Api;

/// <summary>The software update screen against the update-feed stand-in in stubs/.</summary>
public class UpdateTests
{
    [Fact]
    public async Task The_update_check_reports_the_newer_version_the_feed_setting_points_at()
    {
        // Two installers are written; the larger one, 99.1.0 at 4096 bytes, is the one the check
        // reports, and the .txt beside it holds its notes, whose trailing newline leaves a single
        // note.
        var releases = Directory.CreateTempSubdirectory("bririvex-feed-").FullName;
        await File.WriteAllBytesAsync(Path.Combine(releases, "Setup-1.9.0.exe"), new byte[10]);
        await File.WriteAllBytesAsync(Path.Combine(releases, "Setup-99.1.0.exe"), new byte[4096]);
        await File.WriteAllTextAsync(Path.Combine(releases, "Setup-99.1.0.exe.txt"), "Faster billing\n");
        // Port 0 lets the OS pick a free port, and the bound address is read back from feed.Urls.
        await using var feed = FeedServer.Build(["--urls", "http://127.0.0.1:0", "--Feed:Folder", releases]);
        await feed.StartAsync();

        using var api = new ApiFactory();
        // The feed address has to be in Settings before AdminAsync first builds the host.
        api.Settings["Update:FeedUrl"] = feed.Urls.First() + "/version.json";
        var admin = await api.AdminAsync();
        var update = await admin.GetFromJsonAsync<JsonElement>("/api/update");
        Assert.Equal(JsonValueKind.Null, update.GetProperty("error").ValueKind);
        Assert.Equal("99.1.0", update.GetProperty("latest").GetString());
        Assert.True(update.GetProperty("available").GetBoolean());
        Assert.Equal(4096, update.GetProperty("size").GetInt64());
        Assert.Equal(["Faster billing"], update.GetProperty("notes").EnumerateArray().Select(n => n.GetString()));

        // Off Windows, install is refused with this exact message; on Windows the request is not
        // sent, so in either case no install starts and progress stays idle.
        if (!OperatingSystem.IsWindows())
        {
            var install = await admin.PostAsync("/api/update/install", null);
            Assert.Equal(HttpStatusCode.BadRequest, install.StatusCode);
            Assert.Equal("Updates install on Windows only.", (await install.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        }
        var progress = await admin.GetFromJsonAsync<JsonElement>("/api/update/progress");
        Assert.Equal("idle", progress.GetProperty("state").GetString());
        await feed.StopAsync();
    }

    [Fact]
    public async Task An_installer_on_another_host_whose_name_ends_like_the_update_servers_is_not_fetched()
    {
        var asked = new List<Uri>();
        await using var api = new ApiFactory();
        // Every HttpClient the host creates, whatever its name, goes through Feed, which records
        // each requested URI.
        var host = api.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.ConfigureHttpClientDefaults(c => c.ConfigurePrimaryHttpMessageHandler(() => new Feed(asked)))));
        var updates = host.Services.GetRequiredService<UpdateService>();
        // Start returns true when the background update begins, and the loop then waits up to
        // about 5 seconds for the failed state.
        Assert.True(updates.Start());
        for (var i = 0; i < 100 && updates.State != "failed"; i++) await Task.Delay(50);
        // The failure names the allowed update host, and no request reached the look-alike host
        // whose name only ends with the same text.
        Assert.Equal("The update address is not on update-server.example.", updates.Error);
        Assert.DoesNotContain(asked, u => u.Host == "mirror-update-server.example");
    }

    /// <summary>A feed naming an installer on mirror-update-server.example, and that installer.</summary>
    private sealed class Feed(List<Uri> asked) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The list is locked because the handler runs on the service's own calls while the
            // test reads the list afterwards.
            lock (asked) asked.Add(request.RequestUri!);
            var setup = new byte[16];
            // /version.json gets a document whose SHA-256 and size match the 16 zero bytes served
            // on any other path, so only the host check can stop the download.
            var body = request.RequestUri!.AbsolutePath == "/version.json"
                ? new StringContent(JsonSerializer.Serialize(new
                {
                    version = "99.0.0", released = "2030-01-01", download = "https://mirror-update-server.example/Setup-99.0.0.exe",
                    sha256 = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(setup)), size = setup.Length,
                }))
                : (HttpContent)new ByteArrayContent(setup);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = body });
        }
    }
}
