/*
 * Downloads from a list of sources into a part file, with optional expected length and observer,
 * returning an outcome.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IResumableDownloader
{
    Task<DownloadOutcome> DownloadAsync(
        IReadOnlyList<FileSource> sources,
        string partPath,
        long? expectedLength,
        IDownloadObserver? observer,
        CancellationToken ct);
}
