/*
 * Immutable record of the client's state, download progress and error; init-only properties mean
 * changes produce a new snapshot instead of altering one in place.
 */
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Снимок состояния клиента: состояние, прогресс скачивания и ошибка.
/// </summary>
public sealed record ClientSnapshot
{
    public ClientState State { get; init; }
    /// <summary>
    /// Defaults to Update when an initializer leaves Kind unset.
    /// </summary>
    public DownloadKind Kind { get; init; } = DownloadKind.Update;
    public double Progress { get; init; }
    public double SpeedMBps { get; init; }
    public TimeSpan? Eta { get; init; }
    public long BytesDone { get; init; }
    public long BytesTotal { get; init; }
    public int FilesDone { get; init; }
    public int FilesTotal { get; init; }

    /// <summary>
    /// Nullable, so a missing value stays distinct from zero.
    /// </summary>
    public long? RequiredBytes { get; init; }
    public int? PendingFiles { get; init; }

    public TimeSpan Session { get; init; }
    public TimeSpan? CompletedIn { get; init; }
    public long? CompletedBytes { get; init; }

    public ClientErrorKind ErrorKind { get; init; }
    public string? ErrorMessage { get; init; }
    public bool IsReal { get; init; }
}
