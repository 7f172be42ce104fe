/*
 * Checks settings persistence, the embedded config files and the off-Windows hardware-ID
 * fallbacks, and holds the helpers the other tests share. Settings go through ConfigStore twice:
 * once in memory with Save then Load, and once through a fresh store on the same file. TestSupport
 * polls a condition and hands out a free loopback port. FakeBackend answers ApiClient in-process
 * by "METHOD /path" and records every request. LoopbackServer is a real HttpListener for code that
 * builds its own HttpClient, and it records the path, body and three signature headers of each
 * request.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelvaLin.Core;
using VelvaLin.Core.Services.ApiClient;
using VelvaLin.Core.Services.ConfigStore;
using VelvaLin.Core.Services.Content;
using VelvaLin.Core.Services.HwidService;
using VelvaLin.Core.Services.Reports;
using VelvaLin.Updater.Options;
using VelvaLin.Updater.Reports;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>Settings, the shipped config files and the HWID fallbacks.</summary>
public sealed class CoreTests
{
    [Fact]
    public void Settings_LoadDefaults_ChangeSave_LoadAgain()
    {
        // The directory is freshly created, so settings.json does not exist yet; disposal at the
        // end of the test deletes it.
        using var dir = new TempDir();
        var file = Path.Combine(dir.Path, "settings.json");

        // Loading from a path with no file yields the defaults asserted below: language "en", a 20
        // MB/s limit, "minimize" after launch and no funnel.
        var store = new ConfigStore(file);
        store.Load();
        Assert.Equal("en", store.Settings.Language);
        Assert.Equal(20, store.Settings.SpeedLimitMBps);
        Assert.Equal("minimize", store.Settings.AfterLaunchBehavior);
        Assert.Null(store.Settings.Funnel);

        store.Settings.Language = "ru";
        store.Settings.GameClientPath = Path.Combine(dir.Path, "game");
        store.Settings.ConsentVersion = 1;
        store.Settings.Funnel = new FunnelState { Steps = { "launch" } };
        store.Save();
        store.Load(); // the second Load (App, then AppServices) keeps what is in memory
        // This proves the repeated Load did not reset the settings that were changed in memory.
        Assert.Equal("ru", store.Settings.Language);

        // A new store on the same path sees only what Save wrote to disk, so these asserts test
        // persistence rather than the first store's memory.
        var again = new ConfigStore(file);
        again.Load();
        Assert.Equal("ru", again.Settings.Language);
        Assert.Equal(Path.Combine(dir.Path, "game"), again.Settings.GameClientPath);
        Assert.Equal(1, again.Settings.ConsentVersion);
        Assert.Equal(["launch"], again.Settings.Funnel!.Steps);
    }

    [Fact]
    public void ShippedConfig_IsEmbedded_AndPointsAtTheStandIn()
    {
        // Each of the three names must resolve to an embedded resource; a missing one returns
        // null.
        foreach (var name in new[] { "api.json", "updater.json", "links.json" })
            Assert.NotNull(BundledConfig.ReadEmbedded(name));

        var api = ReportsOptions.Load();
        Assert.Equal(["http://localhost:5080/"], api.Endpoints);
        // The signing key must be valid Base64 that decodes to exactly 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(api.SigningKey).Length);
        // ImportSubjectPublicKeyInfo throws if the report public key is not a valid DER
        // SubjectPublicKeyInfo, so reaching the next line is the check.
        using (var rsa = RSA.Create())
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(api.ReportKey!.PublicKey), out _);
        // The same api config must count as configured for the reporter, set the API client's base
        // address and enable the content client.
        Assert.True(LauncherReporter.IsConfigured(api));
        Assert.Equal(new Uri("http://localhost:5080/"), ApiClient.CreateHttpClient().BaseAddress);
        Assert.True(LauncherContentClient.FromApiJson().IsConfigured);

        // Validate returns a list of problems; an empty list means the bundled updater.json
        // passes.
        var updater = UpdaterOptionsLoader.Parse(BundledConfig.ReadEmbedded("updater.json")!);
        Assert.Empty(updater.Validate());
        Assert.Equal("http://localhost:5080/mirror/", Assert.Single(updater.Mirrors).BaseUrl);

        // Each of the eight link keys must map to a URL built from its own name, while vcRedist
        // only has to use HTTPS.
        var links = JsonSerializer.Deserialize<Dictionary<string, string>>(
            BundledConfig.ReadEmbedded("links.json")!)!;
        foreach (var key in new[] { "website", "wiki", "support", "supportChat", "accountPanel", "discord", "telegram", "voteChest" })
            Assert.Equal($"http://localhost:5080/site/{key}", links[key]);
        Assert.StartsWith("https://", links["vcRedist"]);
    }

    [Fact]
    public async Task Hwid_AndReportFingerprint_FallBackWhenWmiAndRegistryAreMissing()
    {
        if (OperatingSystem.IsWindows()) return; // the fallbacks are what runs off Windows

        // Off Windows, the CPU, board serial and disk reads all come back empty, so each hash
        // covers only the '|' separators.
        var hwid = await new HwidService().CollectAsync();
        Assert.Equal(Sha256Hex("||"), hwid.Strict);   // cpu | board serial | disk: all unreadable
        // Loose joins four empty fields, which gives "|||" with three separators, while Strict
        // joins three empty fields and gives "||".
        Assert.Equal(Sha256Hex("|||"), hwid.Loose);
        Assert.Equal(string.Empty, hwid.MachineGuid);

        // The second element of the tuple is discarded; only the machine and environment parts are
        // asserted.
        var (machine, _, environment) = FingerprintCollector.Collect();
        Assert.Null(machine.MachineGuid);
        Assert.Null(machine.Board);
        Assert.NotNull(environment.Os);
        Assert.Null(SystemInfoCollector.Collect().PcManufacturer);
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8 bytes; the HWID values are compared against this exact
    /// form.
    /// </summary>
    private static string Sha256Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}

/// <summary>Waits and ports the tests share.</summary>
internal static class TestSupport
{
    /// <summary>Polls <paramref name="condition"/> every 50 ms until it holds or the tries run out.</summary>
    public static async Task<bool> EventuallyAsync(Func<bool> condition, int tries = 100)
    {
        // Up to `tries` checks with 50 ms between them: the default 100 waits about 5 s, and 200
        // waits about 10 s. The method returns false rather than throwing, so the caller makes the
        // assert.
        for (var i = 0; i < tries; i++)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }
        return false;
    }

    /// <summary>A loopback port nothing listens on (free a moment ago).</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose a port. Stopping the listener frees it, but another socket can
        // take it before the caller binds.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>A temporary folder removed with the test.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// The initializer creates the folder when the object is constructed, with a prefix that marks
    /// it as this suite's.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("velvalin-core-").FullName;

    public void Dispose()
    {
        // Deletion errors are swallowed so a locked or already-removed folder cannot fail a test
        // that passed.
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The backend as a message handler: answers by "METHOD /path" and records what came.</summary>
internal sealed class FakeBackend : HttpMessageHandler
{
    /// <summary>
    /// The address is only the HttpClient base; no socket opens, because this handler answers every
    /// request itself.
    /// </summary>
    public const string BaseUrl = "http://127.0.0.1:5099/";

    /// <summary>
    /// Keys look like "POST /some/path"; calling On again with the same key replaces the earlier
    /// answer.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement?, HttpResponseMessage>> _routes = new();

    public List<(string Route, string? Body, string? Bearer)> Requests { get; } = new();

    public FakeBackend On(string route, Func<JsonElement?, HttpResponseMessage> answer)
    {
        _routes[route] = answer;
        return this;
    }

    /// <summary>
    /// A null body produces empty content, which callers see as a status with no JSON.
    /// </summary>
    public FakeBackend On(string route, HttpStatusCode status, object? body = null) =>
        On(route, _ => Json(status, body));

    public ApiClient Client() => new(new HttpClient(this) { BaseAddress = new Uri(BaseUrl) });

    public static HttpResponseMessage Json(HttpStatusCode status, object? body) => new(status)
    {
        Content = new StringContent(body is null ? "" : JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Only AbsolutePath goes into the key, so query strings do not affect which route matches.
        var route = $"{request.Method} {request.RequestUri!.AbsolutePath}";
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        // The lock guards the list, because concurrent sends can run through the same handler.
        lock (Requests) Requests.Add((route, body, request.Headers.Authorization?.Parameter));
        // Unregistered routes are still recorded before the 404 is returned, so tests can assert
        // on calls they did not expect.
        if (!_routes.TryGetValue(route, out var answer))
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        // An empty body reaches the answer as null. Otherwise the body is parsed as JSON, and
        // Clone detaches the element from its JsonDocument; a non-JSON body makes Parse throw.
        return answer(string.IsNullOrEmpty(body) ? null : JsonDocument.Parse(body).RootElement.Clone());
    }
}

/// <summary>An HTTP server on 127.0.0.1 for code that makes its own HttpClient (the reporter).</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, int> _status;
    private readonly byte[] _answer;

    public LoopbackServer(Func<string, int> status, string answer = "{}")
    {
        _status = status;
        _answer = Encoding.UTF8.GetBytes(answer);
        // The port comes from FreePort, so it is only probably free when the prefix is registered.
        BaseUrl = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // The serve loop runs in the background and its task is discarded; Dispose ends it by
        // stopping the listener.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    public List<(string Path, byte[] Body, NameValueHeaders Headers)> Received { get; } = new();

    public sealed record NameValueHeaders(string? Timestamp, string? Nonce, string? Signature);

    /// <summary>Waits until <paramref name="done"/> holds for what arrived (or 10 s pass).</summary>
    public Task<bool> WaitAsync(Func<IReadOnlyList<(string Path, byte[] Body, NameValueHeaders Headers)>, bool> done) =>
        TestSupport.EventuallyAsync(() => { lock (Received) return done(Received); }, tries: 200);

    /// <summary>
    /// Requests are handled one at a time. GetContextAsync throws once the listener is stopped, and
    /// that exception ends the loop.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var buffer = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(buffer);
            var path = context.Request.Url!.AbsolutePath;
            // Missing headers become null in the record.
            var headers = new NameValueHeaders(context.Request.Headers["X-Zallarex-Timestamp"],
                context.Request.Headers["X-Zallarex-Nonce"], context.Request.Headers["X-Zallarex-Signature"]);
            var status = _status(path);
            // The request is recorded before the response is written, so a client that got its
            // answer always finds its request in Received.
            lock (Received) Received.Add((path, buffer.ToArray(), headers));
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(_answer);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Stop and then Close make the pending GetContextAsync throw, which returns from ServeAsync.
    /// </summary>
    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
