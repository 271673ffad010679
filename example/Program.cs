/*
 * Example caller of SolreTor.Core: feeds a SessionClock a few readings and prints its events, then
 * writes AES-encrypted .clip files as the recorder would and uploads them with RecordingUploadQueue
 * until nothing more is due. Usage: dotnet run --project example -- <api-url> <key>
 */
using System.Security.Cryptography;
using System.Text.Json;
using SolreTor.Core;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <api-url> <key>");
    return 2;
}

var sessionId = Guid.NewGuid().ToString();
var clock = new SessionClock(sessionId);
// A change to idle at 3 s, then a jump of 8 s: the gap is left out and the state turns to locked.
foreach (var (elapsed, state) in new[] { (1000L, "active"), (3000L, "idle"), (4000L, "idle"), (12000L, "active"), (13000L, "active") })
    if (clock.Observe(elapsed, state, 60) is { } evt) Console.WriteLine(evt);
Console.WriteLine($"Gaps: {clock.GapCount}, excluded {clock.ExcludedGapMs} ms");

using var aes = Aes.Create();
var folder = Directory.CreateTempSubdirectory("clips-").FullName;
for (var i = 0; i < 3; i++)
{
    var clip = new RecordingClip(Guid.NewGuid().ToString(), sessionId, i * 10000L, (i + 1) * 10000L,
        RandomNumberGenerator.GetBytes(4096));
    var iv = RandomNumberGenerator.GetBytes(16);
    File.WriteAllBytes(Path.Combine(folder, clip.Id + ".clip"),
        [.. iv, .. aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(clip), iv)]);
}

var queue = new RecordingUploadQueue(folder, data => aes.DecryptCbc(data[16..], data[..16]));
using var http = new HttpClient();
UploadProgress progress;
do
{
    progress = await queue.UploadOne(http, args[0], args[1]);
    Console.WriteLine(progress);
} while (progress.Pending > 0 && progress.DelayMs <= 1000);
Console.WriteLine($"{Directory.GetFiles(folder, "*.clip").Length} clip(s) left in {folder}");
return 0;
