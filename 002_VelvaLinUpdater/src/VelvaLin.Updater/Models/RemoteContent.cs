namespace VelvaLin.Updater.Models;

/// <summary>
/// Body of a remote file opened at an offset. Disposing it disposes the stream and then its owner
/// (the HTTP response, or the wrapped content of a decorating client).
/// </summary>
public sealed class RemoteContent : IAsyncDisposable
{
    private readonly IDisposable? _owner;

    public RemoteContent(Stream stream, long offset, long? totalLength, bool isRangeNotSatisfiable, IDisposable? owner)
    {
        Stream = stream;
        Offset = offset;
        TotalLength = totalLength;
        IsRangeNotSatisfiable = isRangeNotSatisfiable;
        _owner = owner;
    }

    public Stream Stream { get; }

    /// <summary>Position in the file of the first byte of <see cref="Stream"/>.</summary>
    public long Offset { get; }

    /// <summary>Full length of the file, when the server told it.</summary>
    public long? TotalLength { get; }

    /// <summary>The server answered 416: the requested offset lies at or past the end of the file.</summary>
    public bool IsRangeNotSatisfiable { get; }

    public async ValueTask DisposeAsync()
    {
        await Stream.DisposeAsync().ConfigureAwait(false);
        _owner?.Dispose();
    }
}
