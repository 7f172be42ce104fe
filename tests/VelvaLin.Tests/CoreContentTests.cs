/*
 * Tests LauncherContentClient against an in-process HttpMessageHandler, so no socket is opened. A
 * good fetch must parse the JSON and write the cache file. A later failing fetch from a new client
 * on the same cache path must return the saved copy. Any failure with no cache must give null. A
 * token that is already cancelled must throw.
 */
using System.Net;
using System.Text;
using VelvaLin.Core.Services.Content;
using Xunit;

namespace VelvaLin.Tests;

/// <summary>Launcher content: fetch, keep the last good answer, fall back to it.</summary>
public sealed class CoreContentTests
{
    /// <summary>
    /// The client reads snake_case keys. The asserts use content_version "42", the feed item's "en"
    /// title and the server status "maintenance".
    /// </summary>
    private const string Content = """
        {"generated_at":"2026-12-01T10:00:00Z","content_version":"42",
         "feed":[{"id":1,"source":"site","category":"patch","title":{"ru":"Патч","en":"Patch"},
                  "published_at":"2026-12-01T09:00:00Z","pinned":true}],
         "servers":[{"id":"velvala","status":"maintenance","message":{"en":"Back at 12:00"}}]}
        """;

    [Fact]
    public async Task Fetch_SavesTheAnswer_AndFallsBackToIt()
    {
        using var dir = new TempDir();
        var cache = Path.Combine(dir.Path, "content.json");

        // Both clients get the same cache path. The second client is a new instance, so it can
        // only return "42" after the 503 by reading the file the first one wrote.
        var fresh = await Client(Serve(HttpStatusCode.OK, Content), cache).FetchAsync(CancellationToken.None);
        Assert.Equal("42", fresh!.ContentVersion);
        Assert.Equal("Patch", fresh.Feed.Single().Title.Get("en"));
        Assert.Equal("maintenance", fresh.Servers.Single().Status);
        Assert.True(File.Exists(cache));

        var saved = await Client(Serve(HttpStatusCode.ServiceUnavailable, ""), cache).FetchAsync(CancellationToken.None);
        Assert.Equal("42", saved!.ContentVersion);
    }

    /// <summary>
    /// The three ways to fail: the handler throws as a refused connection would, a 500 status, and
    /// a 200 whose body is not JSON.
    /// </summary>
    public static TheoryData<string> Failures => new() { "refused", "500", "not json" };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task ServerDown_WithoutSavedCopy_GivesNull_AndDoesNotThrow(string failure)
    {
        using var dir = new TempDir();
        var handler = failure switch
        {
            "refused" => new Handler(_ => throw new HttpRequestException("connection refused")),
            "500" => Serve(HttpStatusCode.InternalServerError, "oops"),
            _ => Serve(HttpStatusCode.OK, "<html>"),
        };

        // Each case gets a new temp folder, so no cached copy exists, and FetchAsync must return
        // null instead of throwing.
        Assert.Null(await Client(handler, Path.Combine(dir.Path, "content.json")).FetchAsync(CancellationToken.None));
    }

    [Fact]
    public async Task Fetch_Cancelled_Throws()
    {
        using var dir = new TempDir();
        var client = Client(Serve(HttpStatusCode.OK, Content), Path.Combine(dir.Path, "content.json"));
        // The token is cancelled before the call. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.FetchAsync(new CancellationToken(true)));
    }

    /// <summary>
    /// Nothing listens on this loopback address: every request is answered by the handler passed
    /// in.
    /// </summary>
    private static LauncherContentClient Client(HttpMessageHandler handler, string cache) =>
        new(["http://127.0.0.1:5097/"], new HttpClient(handler), cache);

    /// <summary>
    /// Only the path /api/launcher/content gets the given status and body. Any other path gets 404,
    /// so a client asking at a wrong path would fail the asserts.
    /// </summary>
    private static Handler Serve(HttpStatusCode status, string body) => new(request =>
        request.RequestUri!.AbsolutePath == "/api/launcher/content"
            ? new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }
            : new HttpResponseMessage(HttpStatusCode.NotFound));

    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Makes a cancelled token surface as OperationCanceledException from the handler, as a
            // real HTTP handler would, whatever the client checks itself.
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(answer(request));
        }
    }
}
