/*
 * Runs RecordingUploadQueue against an in-process HttpMessageHandler that records every request
 * with its body in sent and answers through the replaceable answer function. By default the answer
 * is a receipt holding the SHA-256 of the bytes received. Clip files are plain JSON because the
 * default decrypt returns its input, and the queue reads the time from the mutable time field, so
 * tests move the clock forward instead of waiting. Each test writes clips, calls UploadOne, then
 * checks the returned UploadProgress, the files left behind and the requests sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SolreTor.Core;

namespace SolreTor.Core.Tests;

public sealed class RecordingUploadQueueTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with any .retry sidecars still inside.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Queue hands the queue a lambda over this field, so adding seconds here makes waiting retries
    /// due.
    /// </summary>
    private DateTimeOffset time = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
    private readonly List<(HttpRequestMessage Request, byte[] Body)> sent = [];
    private Func<byte[], HttpResponseMessage> answer = Receipt;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task MatchingReceiptDeletesTheUploadedClip()
    {
        var (path, clip) = WriteClip();
        // A success leaves nothing pending, no message and no delay.
        Assert.Equal(new UploadProgress(0, "", 0), await Upload(Queue()));
        Assert.False(File.Exists(path));
        var (request, body) = Assert.Single(sent);
        Assert.Equal($"https://recorder.test/v1/recording?id={clip.Id}&session={clip.SessionId}&startMs=0&endMs=1000",
            request.RequestUri!.ToString());
        Assert.Equal("Bearer k1", request.Headers.Authorization!.ToString());
        Assert.Equal("video/webm", request.Content!.Headers.ContentType!.MediaType);
        // The body is the clip's Bytes taken out of the JSON envelope, not the file as stored.
        Assert.Equal(clip.Bytes, body);
    }

    [Fact]
    public async Task FailedClipWaitsInMemoryAndSidecarThenRetries()
    {
        var (path, _) = WriteClip();
        answer = _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        var queue = Queue();
        var message = AssertFailed(await Upload(queue), "unavailable (503)");
        time = time.AddSeconds(20);
        // A new queue knows the retry only from the .retry sidecar.
        Assert.Equal(new UploadProgress(1, message, 10000), await Upload(Queue()));
        File.WriteAllText(path + ".retry", "unreadable");
        // The first queue still holds the retry time in memory, so a garbled sidecar changes
        // neither the delay nor the number of requests.
        Assert.Equal(new UploadProgress(1, message, 10000), await Upload(queue));
        Assert.Single(sent);

        // 20 + 11 = 31 s since the failure, so the retry is due; the receipt matches and both the
        // clip and its sidecar are removed.
        time = time.AddSeconds(11);
        answer = Receipt;
        Assert.Equal(new UploadProgress(0, "", 0), await Upload(queue));
        Assert.Empty(Directory.GetFiles(dir));
    }

    /// <summary>
    /// A wrong hash or a body that is not JSON keeps the clip, and a second request goes out within
    /// 31 s.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"sha256\":\"00\"}", "receipt could not be verified")]
    [InlineData("<html>busy</html>", "receipt could not be read")]
    public async Task UnconfirmedReceiptKeepsClipWithShortBackoff(string receipt, string message)
    {
        var (path, _) = WriteClip();
        answer = _ => new HttpResponseMessage { Content = new StringContent(receipt) };
        var queue = Queue();
        AssertFailed(await Upload(queue), message);
        Assert.True(File.Exists(path));
        time = time.AddSeconds(31);
        await Upload(queue);
        Assert.Equal(2, sent.Count);
    }

    /// <summary>
    /// Server errors and 429 are sent again within 31 s, while 400, 401 and 410 are not.
    /// </summary>
    [Theory]
    [InlineData(500, "unavailable (500)", true)]
    [InlineData(429, "unavailable (429)", true)]
    [InlineData(400, "rejected (400)", false)]
    [InlineData(401, "access review", false)]
    [InlineData(410, "retention window", false)]
    public async Task ServerStatusChoosesMessageAndBackoff(int status, string message, bool retriedSoon)
    {
        WriteClip();
        answer = _ => new HttpResponseMessage((HttpStatusCode)status);
        var queue = Queue();
        AssertFailed(await Upload(queue), message);
        time = time.AddSeconds(31);
        await Upload(queue);
        Assert.Equal(retriedSoon ? 2 : 1, sent.Count);
    }

    /// <summary>
    /// Waits grow from 30 s at attempt 0 to 120 s at attempt 3. A 503 after 9 attempts waits 300 s,
    /// 408 waits 30 s and 404 is parked for 1800 s.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 30)]
    [InlineData(0, 3, 120)]
    [InlineData(503, 9, 300)]
    [InlineData(408, 1, 30)]
    [InlineData(404, 1, 1800)]
    public void RetrySecondsBacksOffOrParks(int status, int attempts, int seconds) =>
        Assert.Equal(seconds, RecordingUploadQueue.RetrySeconds(status, attempts));

    /// <summary>
    /// A clip can fail in two ways: the decrypt throws, or the identity decrypt meets only 31 bytes
    /// of clip data. In both cases nothing is sent, and 1700 s later the queue still reports a
    /// 30000 ms delay.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task UnreadableEnvelopeIsParkedWithoutUpload(bool breaksLimit)
    {
        var (path, _) = WriteClip(breaksLimit ? 31 : 64);
        var queue = Queue(breaksLimit ? null : _ => throw new CryptographicException());
        var message = AssertFailed(await Upload(queue), "could not be read or verified");
        time = time.AddSeconds(1700);
        Assert.Equal(new UploadProgress(1, message, 30000), await Upload(queue));
        Assert.Empty(sent);
        Assert.True(File.Exists(path));
    }

    /// <summary>
    /// At 39.5 s the 502 clip, which failed at 10 s with a 30 s wait, has 0.5 s left and the 400
    /// clip waits longer. The report names the 502, keeps both clips pending and gives 1000 ms.
    /// </summary>
    [Fact]
    public async Task WhenAllWaitTheEarliestRetryIsReported()
    {
        WriteClip();
        WriteClip();
        var queue = Queue();
        answer = _ => new HttpResponseMessage(HttpStatusCode.BadRequest);
        await Upload(queue);
        time = time.AddSeconds(10);
        answer = _ => new HttpResponseMessage(HttpStatusCode.BadGateway);
        await Upload(queue);
        time = time.AddSeconds(29.5);
        var progress = await Upload(queue);
        Assert.Equal((2, 1000), (progress.Pending, progress.DelayMs));
        Assert.Contains("(502)", progress.Message);
    }

    [Fact]
    public async Task FirstRoundTakesTheNewestClipThenTheOldest()
    {
        var ids = new[] { WriteClip(), WriteClip(), WriteClip() }.Select(c => c.Clip.Id).ToArray();
        var queue = Queue();
        for (var i = 0; i < 3; i++) await Upload(queue);
        // The query starts with "?id=" (4 characters) followed by a 36-character GUID, so [4..40]
        // is the clip id.
        Assert.Equal([ids[2], ids[0], ids[1]], sent.Select(s => s.Request.RequestUri!.Query[4..40]));
    }

    /// <summary>
    /// The handler cancels the token and throws. UploadOne passes the exception on and writes no
    /// sidecar, so the next call uploads the clip at once.
    /// </summary>
    [Fact]
    public async Task CancellationRethrowsAndRecordsNoRetry()
    {
        var (path, _) = WriteClip();
        using var cancel = new CancellationTokenSource();
        answer = _ => { cancel.Cancel(); throw new OperationCanceledException(cancel.Token); };
        var queue = Queue();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Upload(queue, cancel.Token));
        Assert.False(File.Exists(path + ".retry"));
        answer = Receipt;
        Assert.Equal(new UploadProgress(0, "", 0), await Upload(queue));
    }

    /// <summary>
    /// Every single failure reports one pending clip and a 1000 ms delay. The message is returned
    /// so later results can be compared with it.
    /// </summary>
    private static string AssertFailed(UploadProgress progress, string message)
    {
        Assert.Equal((1, 1000), (progress.Pending, progress.DelayMs));
        Assert.Contains(message, progress.Message);
        return progress.Message;
    }

    private RecordingUploadQueue Queue(Func<byte[], byte[]>? decrypt = null) =>
        new(dir, decrypt ?? (bytes => bytes), () => time);

    private Task<UploadProgress> Upload(RecordingUploadQueue queue, CancellationToken token = default) =>
        queue.UploadOne(new HttpClient(new Server(this)), "https://recorder.test", "k1", token);

    private (string Path, RecordingClip Clip) WriteClip(int length = 64)
    {
        var clip = new RecordingClip(Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), 0, 1000,
            RandomNumberGenerator.GetBytes(length));
        var path = Path.Combine(dir, clip.Id + ".clip");
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(clip));
        // The pause gives each clip file a distinct write time, which the newest-first ordering
        // test relies on.
        Thread.Sleep(20);
        return (path, clip);
    }

    /// <summary>
    /// Convert.ToHexString gives uppercase hex, and the tests expect the queue to accept it as a
    /// match.
    /// </summary>
    private static HttpResponseMessage Receipt(byte[] body) => new()
    {
        Content = new StringContent($"{{\"ok\":true,\"sha256\":\"{Convert.ToHexString(SHA256.HashData(body))}\"}}",
            Encoding.UTF8, "application/json")
    };

    private sealed class Server(RecordingUploadQueueTests test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken token)
        {
            // The body is read before answer runs, so answer and sent see the exact bytes of the
            // upload.
            var body = await request.Content!.ReadAsByteArrayAsync(token);
            test.sent.Add((request, body));
            return test.answer(body);
        }
    }
}
