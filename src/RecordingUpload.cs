/*
 * Uploads encrypted clip files from one directory, one per UploadOne call, and deletes a file only
 * after the server's receipt repeats its SHA-256. Each call lists the *.clip files, skips those
 * whose retry record is not yet due, picks one by creation time, decrypts and checks its JSON
 * envelope, then posts the raw clip bytes. Every failure maps to a status and message, which
 * RetrySeconds turns into a next-try time that SaveRetry keeps in memory and in a sidecar file.
 * The returned UploadProgress tells the caller how many files remain and how long to wait.
 */
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolreTor.Core;

/// <summary>
/// Shape of the decrypted JSON envelope stored in each .clip file; UploadOne rejects it unless both
/// ids parse as GUIDs and the times and byte length fall within its limits.
/// </summary>
public sealed record RecordingClip(
    string Id,
    string SessionId,
    long StartMs,
    long EndMs,
    byte[] Bytes);

public sealed record UploadProgress(int Pending, string Message, int DelayMs);

public sealed class RecordingUploadQueue
{
    /// <summary>
    /// Retry state for one clip path: attempts so far, the earliest time it may be tried again, and
    /// the last failure message.
    /// </summary>
    private sealed record Retry(int Attempts, DateTimeOffset After, string Message);

    private string directory;
    private Func<byte[], byte[]> decrypt;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Keyed by full clip path, so timing survives even when the sidecar cannot be written.
    /// </summary>
    private readonly Dictionary<string, Retry> fallback = [];
    private int round;

    public RecordingUploadQueue(string directory, Func<byte[], byte[]> decrypt, Func<DateTimeOffset>? clock = null)
    {
        this.directory = directory;
        this.decrypt = decrypt;
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    private Retry ReadRetry(string path)
    {
        // The in-memory entry wins over the sidecar, so a failed SaveRetry still delays the file.
        if (fallback.TryGetValue(path, out var remembered)) return remembered;
        try
        {
            // A missing or unreadable sidecar yields zero attempts and MinValue, so the file is
            // due at once.
            return JsonSerializer.Deserialize<Retry>(File.ReadAllText(path + ".retry")) ?? new(0, DateTimeOffset.MinValue, "");
        }
        catch { return new(0, DateTimeOffset.MinValue, ""); }
    }

    private void SaveRetry(string path, Retry retry)
    {
        fallback[path] = retry;
        try
        {
            // The record goes to a temporary file, is flushed to disk, and only then replaces the
            // sidecar, so ReadRetry never reads a half-written record.
            using (var output = new FileStream(path + ".retry.tmp", FileMode.Create, FileAccess.Write,
                FileShare.None))
            {
                output.Write(JsonSerializer.SerializeToUtf8Bytes(retry));
                output.Flush(true);
            }
            File.Move(path + ".retry.tmp", path + ".retry", true);
        }
        catch
        {
            // Another process may own the sidecar; immediate timing is retained in memory.
        }
    }

    // Network or full server trouble pauses briefly. Validation and expiry waits
    // back off so malformed/expired files stop consuming work while admins review.
    public static int RetrySeconds(int status, int attempts)
    {
        // Status 0 (network or receipt trouble) takes the backoff path: attempt 1 waits 30 s,
        // attempt 3 waits 120 s, and attempt 5 would be 480 s but is capped at 300 s.
        if (status >= 400 && status < 500 && status != 408 && status != 429) return 1800;
        return Math.Min(300, 30 * (1 << Math.Min(4, Math.Max(0, attempts - 1))));
    }

    public async Task<UploadProgress> UploadOne(HttpClient http, string api, string key,
        CancellationToken token = default)
    {
        var files = new DirectoryInfo(directory).GetFiles("*.clip");
        // With an empty directory, nothing is pending and the caller polls again after 10 s.
        if (files.Length == 0) return new(0, "", 10000);
        var eligible = files.Where(f => ReadRetry(f.FullName).After <= now()).ToArray();
        // Rotate every fifth round so a network outage on the oldest file cannot starve
        // newer clips.
        round++;
        // Round 1, 6, 11 and so on take the newest due file; all other rounds take the oldest.
        var file = ((round - 1) % 5 == 0
                ? eligible.OrderByDescending(f => f.CreationTimeUtc)
                : eligible.OrderBy(f => f.CreationTimeUtc))
            .FirstOrDefault();
        if (file is null)
        {
            // If every file is waiting, the caller gets the earliest retry's message and a delay
            // clamped to 1–30 s; a retry due in five minutes gives 30000 ms.
            var next = files.Select(f => ReadRetry(f.FullName))
                .MinBy(r => r.After);
            return new(files.Length, next!.Message, (int)Math.Clamp(
                (next.After - now()).TotalMilliseconds, 1000, 30000));
        }
        var status = 0;
        var envelopeRead = false;
        var message = "Recording upload interrupted. Pending recordings are kept and will retry.";
        try
        {
            // A decryption failure lands in the catch below and, because the envelope is not yet
            // read, is treated as unreadable (status 422).
            var bytes = decrypt(await File.ReadAllBytesAsync(file.FullName, token));
            var clip = JsonSerializer.Deserialize<RecordingClip>(bytes)
                ?? throw new InvalidDataException("Recording envelope unavailable");
            // The file name must equal the clip Id plus ".clip", and the limits are 0 ≤ StartMs <
            // EndMs ≤ 86,400,000 ms with 32 to 20,000,000 clip bytes.
            if (!Guid.TryParse(clip.Id, out _) || !Guid.TryParse(clip.SessionId, out _) ||
                file.Name != clip.Id + ".clip" || clip.StartMs < 0 || clip.EndMs <= clip.StartMs ||
                clip.EndMs > 86_400_000 || clip.Bytes is not { Length: >= 32 and <= 20000000 })
                throw new InvalidDataException("Recording envelope invalid");
            // From here on, a JsonException can only come from the server's receipt, not the
            // envelope.
            envelopeRead = true;
            // Lowercase hex SHA-256 of the exact bytes sent, compared with the receipt below.
            var hash = Convert.ToHexString(SHA256.HashData(clip.Bytes)).ToLowerInvariant();
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{api}/v1/recording?id={clip.Id}&session={clip.SessionId}&startMs={clip.StartMs}&endMs={clip.EndMs}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            request.Content = new ByteArrayContent(clip.Bytes);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("video/webm");
            using var response = await http.SendAsync(request, token);
            // Kept before the success check so the catch can choose the backoff from it.
            status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                message =
                    status == 410 ? "Recording is outside the server retention window. The pending file is preserved for administrator review."
                    : status is 401 or 403 ? "Recording upload needs account or device access review. The pending file is preserved."
                    : status is >= 400 and < 500 and not 408 and not 429
                    ? $"Recording upload rejected ({status}). File preserved; other recordings continue. Ask your manager to review."
                    : $"Recording service unavailable ({status}). Pending recordings are kept and will retry.";
                // Routes into the shared catch with the status and message already set.
                throw new HttpRequestException();
            }
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            var root = doc.RootElement;
            // Only a success response that parses and echoes the exact local
            // SHA-256 counts as stored. Empty/HTML proxy bodies keep the file.
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("sha256", out var receipt) || receipt.ValueKind != JsonValueKind.String ||
                !string.Equals(hash, receipt.GetString(), StringComparison.OrdinalIgnoreCase))
            {
                // A bad receipt is handled like a network failure, with short backoff instead of
                // the 1800 s client-error wait.
                status = 0;
                message = "Recording receipt could not be verified. Pending file preserved for a safe retry.";
                throw new IOException();
            }
            // Retry state is removed together with the clip so nothing lingers for that path.
            File.Delete(file.FullName);
            fallback.Remove(file.FullName);
            try { File.Delete(file.FullName + ".retry"); } catch { }
            // Reports a message from another file that is still waiting; the 0 ms delay lets the
            // caller continue at once.
            var next = files.Where(f => f.FullName != file.FullName).Select(f => ReadRetry(f.FullName)).FirstOrDefault(r => r.After > now());
            return new(files.Length - 1, next?.Message ?? "", 0);
        }
        // A server/proxy can answer 200 without valid JSON. The same receipt
        // gate applies; only an exact sha256 deletes a capture.
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Preserve cancellation semantics for lifecycle owners.
            // Never convert SIGTERM/close into consumed-file retry state.
            throw;
        }
        catch (Exception ex)
        {
            // Envelope decrypt or parse failures count as 422, so RetrySeconds parks the file for
            // 1800 s.
            if (!envelopeRead && ex is JsonException or CryptographicException or InvalidDataException)
            {
                status = 422;
                message = "A pending recording could not be read or verified. File preserved for administrator recovery; other uploads continue.";
            }
            else if (ex is JsonException) { status = 0; message = "Recording receipt could not be read. Pending file preserved for a safe retry."; }
            var retry = ReadRetry(file.FullName);
            // The next call after 1000 ms skips this file, since its retry time is now in the
            // future.
            var attempts = Math.Min(100, retry.Attempts + 1);
            SaveRetry(file.FullName, new(attempts, now().AddSeconds(RetrySeconds(status, attempts)), message));
            return new(files.Length, message, 1000);
        }
    }
}
