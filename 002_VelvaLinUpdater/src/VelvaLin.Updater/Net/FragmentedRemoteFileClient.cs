using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Downloads from mirrors that cut long connections: for a mirror switched on by <see cref="Enable"/>, a file is read
/// as a chain of short closed <c>Range</c> requests of a fixed size. Every other request goes to the inner client.
/// </summary>
public sealed class FragmentedRemoteFileClient : IRemoteFileClient
{
    /// <summary>Chunk sizes <see cref="ProbeAsync"/> tries, largest first.</summary>
    internal static readonly int[] ProbeChunkSizes = [64 * 1024, 16 * 1024, 4 * 1024];

    /// <summary>Limit for one chunk request, headers and body together.</summary>
    internal static readonly TimeSpan ChunkTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpRemoteFileClient _inner;
    private readonly HttpClient _http;
    private readonly ConcurrentDictionary<Uri, int> _chunkByBase = new();

    public FragmentedRemoteFileClient(HttpRemoteFileClient inner, HttpClient fragmentedHttp)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(fragmentedHttp);
        _inner = inner;
        _http = fragmentedHttp;
    }

    public void Enable(Uri baseUri, int chunkBytes) => _chunkByBase[baseUri] = chunkBytes;

    public void Disable(Uri baseUri) => _chunkByBase.TryRemove(baseUri, out _);

    public Task<string> GetStringAsync(Uri uri, CancellationToken ct) => _inner.GetStringAsync(uri, ct);

    public async Task<RemoteContent> OpenReadAsync(Uri uri, long offset, CancellationToken ct)
    {
        var chunk = ChunkFor(uri);
        if (chunk is null)
            return await _inner.OpenReadAsync(uri, offset, ct).ConfigureAwait(false);

        var first = await FetchAsync(uri, offset, offset + chunk.Value - 1, ct).ConfigureAwait(false);
        if (first.Unsatisfiable)
            return new RemoteContent(Stream.Null, offset, first.Total, true, null);

        return new RemoteContent(new ChunkStream(this, uri, first, offset, chunk.Value), offset, first.Total, false, null);
    }

    /// <summary>
    /// Re-probes a mirror whose plain probe was cut short: reads the first two chunks of <paramref name="uri"/> with
    /// closed ranges, for each size of <see cref="ProbeChunkSizes"/>. Returns the first size that works, or null.
    /// </summary>
    public async Task<int?> ProbeAsync(Uri uri, CancellationToken ct)
    {
        foreach (var size in ProbeChunkSizes)
        {
            try
            {
                var first = await FetchAsync(uri, 0, size - 1, ct).ConfigureAwait(false);
                if (first.Unsatisfiable || first.Data.Length == 0)
                    continue;
                if (first.Total is { } total && total <= first.Data.Length)
                    return size;

                var second = await FetchAsync(uri, size, 2L * size - 1, ct).ConfigureAwait(false);
                if (!second.Unsatisfiable && second.Data.Length > 0)
                    return size;
            }
            catch (Exception ex) when (ex is RemoteFileException or IOException or HttpRequestException
                                           || (ex is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // This size does not pass: try a smaller one.
            }
        }

        return null;
    }

    private int? ChunkFor(Uri uri)
    {
        foreach (var (baseUri, chunk) in _chunkByBase)
        {
            if (baseUri.IsBaseOf(uri))
                return chunk;
        }

        return null;
    }

    /// <summary>One closed range request; the whole chunk is read into memory under <see cref="ChunkTimeout"/>.</summary>
    private async Task<Chunk> FetchAsync(Uri uri, long from, long to, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri)
        {
            Version = _http.DefaultRequestVersion,
            VersionPolicy = _http.DefaultVersionPolicy,
        };
        request.Headers.Range = new RangeHeaderValue(from, to);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ChunkTimeout);
        try
        {
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);
            var range = response.Content.Headers.ContentRange;

            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                return new Chunk([], range is { HasLength: true } ? range.Length : null, true);

            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw HttpRemoteFileClient.StatusError(uri, response.StatusCode);

            if (range is not { HasRange: true, From: { } start } || start != from)
                throw new RemoteFileException(uri, response.StatusCode, transient: false,
                    message: $"Сервер «{uri.Host}» вернул часть файла без корректного заголовка Content-Range.");

            var data = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            if (data.Length > to - from + 1)
                throw new RemoteFileException(uri, response.StatusCode, transient: false,
                    message: $"Сервер «{uri.Host}» прислал больше данных, чем запрошено.");

            return new Chunk(data, range.HasLength ? range.Length : null, false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            var silence = $"Сервер «{uri.Host}» не ответил за {(long)ChunkTimeout.TotalSeconds} с.";
            throw new RemoteFileException(uri, message: silence, transient: true,
                innerException: new ServerSilenceException(silence, ex));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            ct.ThrowIfCancellationRequested();
            throw new RemoteFileException(uri, message: $"Не удалось связаться с сервером «{uri.Host}»: {ex.Message}",
                transient: true, innerException: ex);
        }
    }

    private sealed record Chunk(byte[] Data, long? Total, bool Unsatisfiable);

    /// <summary>Body that fetches the next chunk when the current one is read out, up to the file's total length.</summary>
    private sealed class ChunkStream(FragmentedRemoteFileClient owner, Uri uri, Chunk first, long start, int chunkBytes)
        : ReadOnlyStream
    {
        private byte[] _data = first.Data;
        private int _position;
        private long _dataStart = start;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_position == _data.Length)
            {
                var next = _dataStart + _data.Length;
                // A chunk shorter than asked for ends the file, whether or not the total length was told.
                if (_data.Length < chunkBytes || first.Total is { } total && next >= total)
                    return 0;

                var chunk = await owner.FetchAsync(uri, next, next + chunkBytes - 1, cancellationToken).ConfigureAwait(false);
                if (chunk.Unsatisfiable || chunk.Data.Length == 0)
                    return 0;

                _dataStart = next;
                _data = chunk.Data;
                _position = 0;
            }

            var count = Math.Min(buffer.Length, _data.Length - _position);
            _data.AsMemory(_position, count).CopyTo(buffer);
            _position += count;
            return count;
        }
    }
}
