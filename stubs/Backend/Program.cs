// Stand-in for Featherclip's licence and update server. Licences are always refused; the update
// side serves the release held in a folder. The client's endpoint paths stay hidden, so requests
// are told apart by method and body, never by path:
//   POST with "hwid" in its JSON body (activation)  -> 404 {"error":"not_found"}
//   any other POST (check-in)                         -> 200 {"status":"not_found","server_time":...}
//   GET with ?download                                -> the release's artifact, ranges honoured
//   any other GET (version check)                     -> {"app":{version,download_url,signature,sha256},"server_time":...}
// The release folder holds version.txt, app.zip and app.zip.sig (the raw 64-byte Ed25519 signature).
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080 --release <folder>
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
string releaseFolder = builder.Configuration["release"]
    ?? throw new InvalidOperationException("Name the release folder with --release <folder>.");
string artifactPath = Path.Combine(releaseFolder, "app.zip");
var app = builder.Build();

long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

app.MapPost("/{**path}", async (HttpRequest request) =>
{
    using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
    bool activation = body.RootElement.ValueKind == JsonValueKind.Object
        && body.RootElement.TryGetProperty("hwid", out _);
    return activation
        ? Results.Json(new { error = "not_found" }, statusCode: StatusCodes.Status404NotFound)
        : Results.Json(new { status = "not_found", server_time = Now() });
});

app.MapGet("/{**path}", async (HttpRequest request) =>
{
    if (request.Query.ContainsKey("download"))
        return Results.File(artifactPath, "application/zip", enableRangeProcessing: true);

    string version = (await File.ReadAllTextAsync(Path.Combine(releaseFolder, "version.txt"))).Trim();
    byte[] signature = await File.ReadAllBytesAsync(artifactPath + ".sig");
    await using FileStream artifact = File.OpenRead(artifactPath);
    string sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(artifact));
    return Results.Json(new
    {
        app = new
        {
            version,
            download_url = $"{request.Scheme}://{request.Host}/release/app.zip?download",
            signature = Convert.ToBase64String(signature),
            sha256,
        },
        server_time = Now(),
    });
});

app.Run();
