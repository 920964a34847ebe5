/*
 * Starts the BririVex server: reads appsettings.json and the command line (--urls sets the
 * listen address) and maps the API.
 */
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

app.MapGet("/api/health", () => Results.Ok(new { status = "ok" }));

app.Run();

/// <summary>The server's entry point; public so that tests can host it.</summary>
public partial class Program;
