/*
 * Wraps another remote file client so downloaded bodies are paced. OpenReadAsync opens the inner
 * content and returns a stream that waits on the shared bandwidth limiter after each read. String
 * requests pass straight through without throttling.
 */
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Net;

/// <summary>Passes every body read of the inner client through the shared bandwidth budget.</summary>
public sealed class ThrottledRemoteFileClient : IRemoteFileClient
{
    private readonly IRemoteFileClient _inner;
    private readonly IBandwidthLimiter _limiter;

    public ThrottledRemoteFileClient(IRemoteFileClient inner, IBandwidthLimiter limiter)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(limiter);
        _inner = inner;
        _limiter = limiter;
    }

    public Task<string> GetStringAsync(Uri uri, CancellationToken ct) => _inner.GetStringAsync(uri, ct);

    public async Task<RemoteContent> OpenReadAsync(Uri uri, long offset, CancellationToken ct)
    {
        var content = await _inner.OpenReadAsync(uri, offset, ct).ConfigureAwait(false);
        // Offset, total length and the range-not-satisfiable flag are copied from the inner
        // result; only the stream is replaced.
        return new RemoteContent(
            new ThrottledStream(content, _limiter), content.Offset, content.TotalLength, content.IsRangeNotSatisfiable, null);
    }

    /// <summary>Read-only stream over the inner content; disposing it disposes that content.</summary>
    private sealed class ThrottledStream(RemoteContent content, IBandwidthLimiter limiter) : ReadOnlyStream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await content.Stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            // The wait comes after the read because the byte count is known only then. A zero
            // count at end of stream is passed on as is.
            await limiter.WaitAsync(read, cancellationToken).ConfigureAwait(false);
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            // The wrapped content is disposed synchronously, blocking until its async disposal
            // completes.
            if (disposing)
                content.DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }
    }
}
