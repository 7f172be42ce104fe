/*
 * Holds one progress snapshot in init-only properties; its string and list members default to
 * empty rather than null when not set.
 */
namespace VelvaLin.Updater.Models;

/// <summary>Progress event raised during an update.</summary>
public sealed record UpdateProgress
{
    public UpdatePhase Phase { get; init; }

    public double Percent { get; init; }

    public long BytesDone { get; init; }

    public long BytesTotal { get; init; }

    public int FilesDone { get; init; }

    public int FilesTotal { get; init; }

    public double BytesPerSecond { get; init; }

    /// <summary>
    /// Nullable, so a snapshot can carry no time estimate at all.
    /// </summary>
    public TimeSpan? Eta { get; init; }

    public string CurrentFile { get; init; } = string.Empty;

    public IReadOnlyList<string> ActiveFiles { get; init; } = [];

    public int ActiveWorkers { get; init; }

    public string Mirror { get; init; } = string.Empty;
}
