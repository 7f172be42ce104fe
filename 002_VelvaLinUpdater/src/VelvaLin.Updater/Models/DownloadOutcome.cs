namespace VelvaLin.Updater.Models;

/// <param name="Source">Source that served the file.</param>
/// <param name="Length">Final size of the file on disk, in bytes.</param>
/// <param name="Attempts">Attempt number that completed the download.</param>
/// <param name="Resumed">True when the body arrived as a partial-content continuation.</param>
/// <param name="ServedBySource">Whether the file was served by <paramref name="Source"/>.</param>
public sealed record DownloadOutcome(
    FileSource Source,
    long Length,
    int Attempts,
    bool Resumed,
    bool ServedBySource = true);
