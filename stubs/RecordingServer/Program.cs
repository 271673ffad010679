/*
 * Stand-in for the recording server, not the real service: it answers POST /v1/recording as
 * RecordingUploadQueue expects. A request whose bearer key is not --Key gets 401; otherwise the
 * body is kept as {id}.webm in --Folder and the answer is the receipt {"ok": true, "sha256": ...}
 * computed from the bytes received. It listens where --urls says.
 */
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var key = app.Configuration["Key"] ?? throw new InvalidOperationException("--Key is required");
var folder = Directory.CreateDirectory(app.Configuration["Folder"] ?? "received").FullName;

app.MapPost("/v1/recording", async (HttpRequest request, Guid id) =>
{
    if (request.Headers.Authorization != $"Bearer {key}") return Results.Unauthorized();
    using var body = new MemoryStream();
    await request.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    await File.WriteAllBytesAsync(Path.Combine(folder, $"{id}.webm"), bytes);
    return Results.Json(new { ok = true, sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() });
});

app.Run();
