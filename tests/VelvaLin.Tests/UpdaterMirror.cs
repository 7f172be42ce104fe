using System.Collections.Concurrent;
using System.IO.Hashing;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using VelvaLin.Updater.Composition;
using VelvaLin.Updater.Options;

namespace VelvaLin.Tests;

/// <summary>
/// In-memory mirrors for the updater tests: serves files by absolute URL and honours <c>Range</c> (206/416).
/// Faults are set per URL: a status queue, a cut after N bytes, and serving ranges only.
/// </summary>
internal sealed class UpdaterMirror : HttpMessageHandler
{
    private readonly ConcurrentDictionary<string, byte[]> _files = new();
    private readonly ConcurrentDictionary<string, ConcurrentQueue<HttpStatusCode>> _statuses = new();
    private readonly ConcurrentDictionary<string, long> _cutAfter = new();

    public ConcurrentQueue<(string Url, RangeHeaderValue? Range)> Requests { get; } = new();

    public void Serve(string url, byte[] content) => _files[url] = content;

    public void Serve(string url, string content) => Serve(url, Encoding.UTF8.GetBytes(content));

    /// <summary>The next requests of <paramref name="url"/> get these statuses, then the file.</summary>
    public void Fail(string url, params HttpStatusCode[] statuses)
        => _statuses[url] = new ConcurrentQueue<HttpStatusCode>(statuses);

    /// <summary>A body of <paramref name="url"/> that starts at 0 and runs whole breaks after <paramref name="bytes"/>.</summary>
    public void CutAfter(string url, long bytes) => _cutAfter[url] = bytes;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // GetLeftPart(UriPartial.Path) drops query and fragment, so only scheme, host, port and
        // path select the file.
        var url = request.RequestUri!.GetLeftPart(UriPartial.Path);
        var range = request.Headers.Range;
        Requests.Enqueue((url, range));

        // Queued statuses win over a served file. Once the queue is empty, the file is served.
        if (_statuses.TryGetValue(url, out var queue) && queue.TryDequeue(out var status))
            return Task.FromResult(new HttpResponseMessage(status));
        if (!_files.TryGetValue(url, out var data))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));

        var response = new HttpResponseMessage(HttpStatusCode.OK);
        // The ETag is the CRC of the whole file, the same for full and ranged replies.
        response.Headers.ETag = new EntityTagHeaderValue($"\"{Crc(data)}\"");
        long from = 0, to = data.Length - 1;
        // Only the first range is honoured. An open range such as "bytes=50000-" has no To and
        // runs to the end, and a To past the end is clamped.
        if (range?.Ranges.FirstOrDefault() is { } r)
        {
            from = r.From ?? 0;
            to = Math.Min(r.To ?? data.Length - 1, data.Length - 1);
            if (from >= data.Length)
            {
                response.StatusCode = HttpStatusCode.RequestedRangeNotSatisfiable;
                response.Content = new ByteArrayContent([]);
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(data.Length);
                return Task.FromResult(response);
            }

            response.StatusCode = HttpStatusCode.PartialContent;
        }

        // For example, 200000 bytes requested from 50000 give a 150000-byte body and Content-Range
        // 50000-199999/200000.
        var body = data.AsMemory((int)from, (int)(to - from + 1)).ToArray();
        Stream stream = new MemoryStream(body);
        // Cuts apply only to requests without Range, so a resumed or chunked request after a cut
        // gets its bytes whole. ContentLength still states the full body, so the reader sees a
        // short, broken read.
        if (range is null && _cutAfter.TryGetValue(url, out var cut) && cut < body.Length)
            stream = new CutStream(body, (int)cut);

        response.Content = new StreamContent(stream);
        response.Content.Headers.ContentLength = body.Length;
        if (response.StatusCode == HttpStatusCode.PartialContent)
            response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, data.Length);
        return Task.FromResult(response);
    }

    /// <summary>Gives the first bytes, then breaks like a dropped connection.</summary>
    private sealed class CutStream(byte[] data, int cut) : MemoryStream(data, 0, cut)
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = base.Read(buffer, offset, count);
            return read > 0 ? read : throw new IOException("connection reset by the test mirror");
        }

        /// <summary>
        /// The async path must throw at the cut too, not only Read.
        /// </summary>
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var read = base.Read(buffer.Span);
            return read > 0 ? ValueTask.FromResult(read) : throw new IOException("connection reset by the test mirror");
        }
    }

    /// <summary>
    /// Eight lowercase hex digits, the same form the manifests carry in crc32.
    /// </summary>
    public static string Crc(byte[] data) => Crc32.HashToUInt32(data).ToString("x8");

    /// <summary>A JSON manifest of <paramref name="files"/> in the format the mirrors publish.</summary>
    public static string Manifest(string version, params (string Path, byte[] Data)[] files)
        => "{\"version\":\"" + version + "\",\"files\":[" + string.Join(",", files.Select(f =>
            $"{{\"path\":\"{f.Path}\",\"size\":{f.Data.Length},\"crc32\":\"{Crc(f.Data)}\"}}")) + "]}";

    /// <summary>The updater as the launcher joins it: options parsed from updater.json text, then composed.</summary>
    public UpdaterServices Compose(string updaterJson, string appData, bool gameRunning = false)
        => UpdaterComposition.Create(
            UpdaterOptionsLoader.Parse(updaterJson),
            new UpdaterPaths(appData),
            gameProcessDetector: new Detector(gameRunning),
            innerHandler: this);

    /// <summary>
    /// Gives the same fixed answer for any client folder.
    /// </summary>
    private sealed class Detector(bool running) : VelvaLin.Updater.Abstractions.IGameProcessDetector
    {
        public bool IsGameRunning(string clientDirectory) => running;
    }
}
