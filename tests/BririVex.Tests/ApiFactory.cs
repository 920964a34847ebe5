using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BririVex.Tests;

/// <summary>
/// The real server on a fresh SQLite file of its own. <see cref="AdminAsync"/> runs first setup
/// once and signs the administrator in.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public const string AdminPassword = "admin-pass-1";
    public readonly string Folder = Directory.CreateTempSubdirectory("bririvex-").FullName;
    private HttpClient? _admin;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:BririVex", $"Data Source={Path.Combine(Folder, "test.db")}");
        builder.UseSetting("Backup:Folder", Path.Combine(Folder, "backup"));
        foreach (var (k, v) in Settings) builder.UseSetting(k, v);
    }

    /// <summary>Extra configuration for this host.</summary>
    public Dictionary<string, string?> Settings { get; } = new();

    /// <summary>A client signed in as the administrator of a freshly set-up company.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        if (_admin != null) return _admin;
        var client = CreateClient();
        (await client.PostAsJsonAsync("/api/setup", new
        {
            companyName = "Test Traders", stateCode = "29", state = "Karnataka", gstin = (string?)null,
            adminUserName = "admin", adminPassword = AdminPassword,
        })).EnsureSuccessStatusCode();
        return _admin = await LoginAsync("admin", AdminPassword);
    }

    /// <summary>A new client signed in with the given user name and password.</summary>
    public async Task<HttpClient> LoginAsync(string user, string password)
    {
        var client = CreateClient();
        var res = await client.PostAsJsonAsync("/api/auth/login", new { userName = user, password });
        res.EnsureSuccessStatusCode();
        var token = (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }
}
