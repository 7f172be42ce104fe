/*
 * Each reporter test builds a LauncherReporter through Reporter. It uses a fixed key, install id
 * "install-1", download id "ab12cd34" and a queue file in a TempDir. A LoopbackServer records each
 * request's path, body and signature headers and answers with a status chosen from the path. The
 * asserts then read server.Received and the queue file. The funnel, download-id and driver tests
 * call their classes directly, without a server.
 */
using System.Text;
using System.Text.Json;
using VelvaLin.Core.Services.Reports;
using VelvaLin.Updater.Reports;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>
/// Reports through LauncherReporter against a loopback server: the signed launch report, the
/// durable event queue flushed in batches, consent, refusals; plus the first-run funnel and the
/// download id / exe rename rules and a spoofer driver rule.
/// </summary>
public sealed class CoreReportsTests
{
    /// <summary>
    /// The raw key bytes 1 to 32. The options get them as Base64, and the test uses the same raw
    /// bytes to recompute the signature.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    /// <summary>
    /// Argument order: consent callback, install id, queue path, download id. The launch-report
    /// asserts confirm which value lands in install_id and which in download_id.
    /// </summary>
    private static LauncherReporter Reporter(IEnumerable<string> endpoints, string queue, bool consent = true) => new(
        new ReportsOptions { Endpoints = endpoints.ToList(), SigningKey = Convert.ToBase64String(Key) },
        () => consent, () => "install-1", queue, () => "ab12cd34");

    [Fact]
    public async Task Report_SendsTheSignedLaunchReport()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer(_ => 200);

        // Report is not awaited, so WaitAsync polls until one request has arrived.
        Reporter([server.BaseUrl], Path.Combine(dir.Path, "queue.jsonl")).Report("game_start", "velvala");

        Assert.True(await server.WaitAsync(r => r.Count == 1));
        var (path, body, headers) = server.Received[0];
        Assert.Equal("/api/launcher/report", path);
        // The signature is recomputed from the timestamp header read as a long, the nonce and the
        // raw body, so it must cover exactly the bytes sent.
        Assert.Equal(headers.Signature,
            ReportSignature.Compute(Key, long.Parse(headers.Timestamp!), headers.Nonce!, body));
        var report = JsonDocument.Parse(body).RootElement;
        Assert.Equal("game_start", report.GetProperty("event").GetString());
        Assert.Equal("velvala", report.GetProperty("game_server").GetString());
        Assert.Equal("install-1", report.GetProperty("install_id").GetString());
        Assert.Equal("ab12cd34", report.GetProperty("download_id").GetString());
        foreach (var part in new[] { "machine", "network", "environment", "system" })
            Assert.Equal(JsonValueKind.Object, report.GetProperty(part).ValueKind);
    }

    [Fact]
    public async Task Track_QueuesDurably_AndFlushesInBatchesOf50()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer(_ => 200);
        var queuePath = Path.Combine(dir.Path, "queue.jsonl");
        var queue = new EventQueue(queuePath);
        // A separate EventQueue instance writes 120 events to the same file, so the reporter must
        // pick them up from disk.
        for (var i = 0; i < 120; i++) queue.Enqueue(LauncherEvent.Create("left_from_last_run"));

        // The tracked event makes 121 in all: 50 + 50 + 21, hence three requests.
        Reporter([server.BaseUrl], queuePath).Track(LauncherEvent.Create("self_update") with
        {
            Outcome = "ok",
            DurationMs = 1200,
            Details = new Dictionary<string, object?> { ["from"] = "1.0.0", ["to"] = "1.1.0" },
        });

        // Waits for both the third request and the emptied queue, since events may be removed
        // after the responses arrive.
        Assert.True(await server.WaitAsync(r => r.Count == 3) && await TestSupport.EventuallyAsync(() => queue.Peek(1).Count == 0));
        var batches = server.Received.Select(r => JsonDocument.Parse(r.Body).RootElement).ToList();
        Assert.All(server.Received, r => Assert.Equal("/api/launcher/events", r.Path));
        Assert.Equal([50, 50, 21], batches.Select(b => b.GetProperty("events").GetArrayLength()));
        // Index 20 of the third batch is the 121st event. The newly tracked event goes out after
        // the 120 older ones.
        var last = batches[2].GetProperty("events")[20];
        Assert.Equal("self_update", last.GetProperty("event").GetString());
        Assert.Equal(1200, last.GetProperty("duration_ms").GetInt64());
        Assert.Equal("1.1.0", last.GetProperty("details").GetProperty("to").GetString());
        Assert.Equal("install-1", batches[0].GetProperty("install_id").GetString());
    }

    [Fact]
    public void WithoutConsent_NothingIsSentOrQueued()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer(_ => 200);
        var queuePath = Path.Combine(dir.Path, "queue.jsonl");
        var reporter = Reporter([server.BaseUrl], queuePath, consent: false);

        reporter.Report("game_start");
        reporter.Track(LauncherEvent.Create("mirrors"));

        // Without consent not even an empty queue file is created.
        Assert.False(File.Exists(queuePath));
        Assert.Empty(server.Received);
    }

    [Theory]
    [InlineData(200, "{\"code\":\"ZALLAREX-1\"}", "ZALLAREX-1", true)] // accepted with the player's code
    [InlineData(200, "{}", null, true)]                                 // accepted, no code given
    [InlineData(403, "{}", null, true)]                                 // refused for good: not kept for later
    [InlineData(503, "{}", null, false)]                                // nobody takes it: it waits in the outbox
    public async Task SendSupport_ReturnsTheCode_OrWhetherItWasDelivered(int status, string answer, string? code, bool delivered)
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer(_ => status, answer);

        var result = await Reporter([server.BaseUrl], Path.Combine(dir.Path, "queue.jsonl"))
            .SendSupportAsync(Encoding.UTF8.GetBytes("{\"schema\":1}"));

        // SupportSendResult is compared by value: both the code and the delivered flag must match.
        Assert.Equal(new SupportSendResult(code, delivered), result);
        // Only one endpoint is given, and Single checks it got exactly one request in every case,
        // including 503.
        Assert.Equal("/api/launcher/support", Assert.Single(server.Received).Path);
    }

    [Theory]
    [InlineData(400, 503, 0, 1)] // permanent refusal: the batch is dropped, no second endpoint
    [InlineData(503, 200, 0, 2)] // the first endpoint is down: the second one takes it
    [InlineData(503, 429, 2, 2)] // nobody takes it: the events wait in the queue
    public async Task RefusingEndpoint(int first, int second, int left, int requests)
    {
        using var dir = new TempDir();
        // Endpoint "a/" gets the first status and "b/" the second.
        using var server = new LoopbackServer(path => path.StartsWith("/a/") ? first : second);
        var queuePath = Path.Combine(dir.Path, "queue.jsonl");
        var queue = new EventQueue(queuePath);
        queue.Enqueue(LauncherEvent.Create("one"));
        queue.Enqueue(LauncherEvent.Create("two"));

        // Worked rows: 400 from a drops both events after one request. 503 then 200 empties the
        // queue in two requests. 503 then 429 keeps both events, so 429 counts as temporary.
        await Reporter([server.BaseUrl + "a/", server.BaseUrl + "b/"], queuePath).FlushAsync();

        Assert.Equal(left, queue.Peek(10).Count);
        Assert.Equal(requests, server.Received.Count);
    }

    [Fact]
    public async Task CorruptQueueLine_IsSkipped_AndDropped()
    {
        using var dir = new TempDir();
        using var server = new LoopbackServer(_ => 200);
        var queuePath = Path.Combine(dir.Path, "queue.jsonl");
        // Lines written: a valid event, truncated JSON, an empty line, another valid event.
        File.WriteAllText(queuePath, string.Join("\n",
            LauncherEvent.Create("first").ToJsonLine(), "{\"event_id\":", "", LauncherEvent.Create("second").ToJsonLine()) + "\n");
        var queue = new EventQueue(queuePath);
        // Peek skips both bad lines and keeps the order of the good ones.
        Assert.Equal(["first", "second"], queue.Peek(10).Select(e => e.Event));

        await Reporter([server.BaseUrl], queuePath).FlushAsync();

        var events = JsonDocument.Parse(Assert.Single(server.Received).Body).RootElement.GetProperty("events");
        Assert.Equal(2, events.GetArrayLength());
        // After a successful flush the queue file is deleted, not left empty.
        Assert.False(File.Exists(queuePath));
    }

    [Fact]
    public void Funnel_MarksEachStepOnce_AndTracksOnlyWithConsent()
    {
        var state = new FunnelState();
        var saves = 0;
        var consent = false;
        var tracked = new List<LauncherEvent>();
        // Arguments: the step state, the save callback, the consent check and the sink for tracked
        // events.
        var funnel = new FirstRunFunnel(state, () => saves++, () => consent, tracked.Add);

        funnel.Mark("launch");
        consent = true;
        funnel.Mark("consent");
        funnel.Mark("consent");

        // "launch" was saved while consent was off, so it was not tracked. The second "consent"
        // changed nothing, so there are two saves and one tracked event.
        Assert.Equal(["launch", "consent"], state.Steps);
        Assert.Equal(2, saves);
        var e = Assert.Single(tracked);
        Assert.Equal("funnel", e.Event);
        Assert.Equal("consent", e.Details!["step"]);

        // With null state, or with Disabled, Mark neither saves nor tracks, even when consent is
        // given.
        new FirstRunFunnel(null, () => saves++, () => true, tracked.Add).Mark("launch");
        FirstRunFunnel.Disabled.Mark("launch");
        Assert.Equal(2, saves);
        Assert.Single(tracked);
    }

    [Fact]
    public async Task Funnel_AStepMarkedOnAnotherThread_WaitsForTheSaveInProgress()
    {
        var state = new FunnelState();
        var saved = new List<string>();
        FirstRunFunnel funnel = null!;
        Task other = Task.CompletedTask;
        // The first save starts a Mark on another thread and waits up to 200 ms. If Mark did not
        // hold its lock through the save, the other step would be added and saved first, and the
        // list would read "launch,client_found" twice.
        funnel = new FirstRunFunnel(state, () =>
        {
            if (saved.Count == 0 && other.IsCompleted)
            {
                other = Task.Run(() => funnel.Mark("client_found"));
                other.Wait(200);
            }
            saved.Add(string.Join(",", state.Steps));
        }, () => false, _ => { });

        funnel.Mark("launch");
        // Waiting here makes sure the second step's save has run before the assert.
        await other;

        Assert.Equal(["launch", "launch,client_found"], saved);
    }

    /// <summary>
    /// Rows: "_ab12cd34 (1)" gives that id and a rename to VelvaLin.exe in the same folder. A
    /// lowercase "velvalin-" prefix also works. "VelvaLin (2)" has no id but is renamed. The plain
    /// name and a foreign name change nothing, and "ab!" is neither an id nor renamed.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\p\Downloads\VelvaLin_ab12cd34 (1).exe", "ab12cd34", @"C:\Users\p\Downloads\VelvaLin.exe")]
    [InlineData("/home/p/Downloads/velvalin-K3f9A2b1x.exe", "K3f9A2b1x", "/home/p/Downloads/VelvaLin.exe")]
    [InlineData("/home/p/VelvaLin (2).exe", null, "/home/p/VelvaLin.exe")]
    [InlineData(@"C:\Games\VelvaLin.exe", null, null)]
    [InlineData(@"C:\Games\MyLauncher.exe", null, null)]
    [InlineData(@"C:\Games\VelvaLin_ab!.exe", null, null)]
    public void DownloadId_AndExeRename(string exe, string? downloadId, string? renameTo)
    {
        Assert.Equal(downloadId, DownloadSource.FromExePath(exe));
        // IsValid must be true exactly when FromExePath found an id.
        Assert.Equal(downloadId is not null, DownloadSource.IsValid(DownloadSource.FromExePath(exe)));
        Assert.Equal(renameTo, DownloadSource.RenameTarget(exe));
    }

    [Fact]
    public void SpoofTraces_DriverWithoutImagePath_IsNotUnderAFolder()
    {
        // The same name counts only when its image path lies under one of the given folders; a
        // null path gives false.
        Assert.False(SpoofTraces.IsThrowawayDriver("QwZxHjkLmNpR", null, @"C:\Users\p", @"C:\Windows\Temp"));
        Assert.True(SpoofTraces.IsThrowawayDriver("QwZxHjkLmNpR", @"C:\Users\p\QwZxHjkLmNpR.sys", @"C:\Users\p", @"C:\Windows\Temp"));
    }
}
