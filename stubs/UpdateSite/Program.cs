/*
 * Stands in for the app's update site, for local runs only. It answers just what UpdateService
 * asks: GET /api/version with the version given by --version, a relative link to the installer
 * given by --installer, the changelog link and the installer's SHA-256, read when asked; and
 * GET /download/<name> with that installer's bytes. Each check's query string is printed, so the
 * version and install report the program sent can be read.
 */
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var version = app.Configuration["version"] ?? throw new ArgumentException("--version is required");
var installer = Path.GetFullPath(app.Configuration["installer"] ?? throw new ArgumentException("--installer is required"));
var name = Path.GetFileName(installer);

app.MapGet("/api/version", (HttpRequest request) =>
{
    Console.WriteLine("Update check: " + request.QueryString);
    return new
    {
        version,
        download = "/download/" + name,
        notesUrl = "/changelog",
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)))
    };
});

app.MapGet("/download/{file}", (string file) =>
    file == name ? Results.File(installer, "application/octet-stream") : Results.NotFound());

app.Run();
