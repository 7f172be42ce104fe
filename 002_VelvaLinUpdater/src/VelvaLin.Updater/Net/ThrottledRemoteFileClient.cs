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
        return new RemoteContent(
            new ThrottledStream(content, _limiter), content.Offset, content.TotalLength, content.IsRangeNotSatisfiable, null);
    }

    /// <summary>Read-only stream over the inner content; disposing it disposes that content.</summary>
    private sealed class ThrottledStream(RemoteContent content, IBandwidthLimiter limiter) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var read = await content.Stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            await limiter.WaitAsync(read, cancellationToken).ConfigureAwait(false);
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count)
            => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                content.DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
