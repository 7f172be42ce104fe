using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IClientPatcher
{
    Task<PatchResult> PatchAsync(
        GameManifest manifest,
        IReadOnlyList<ManifestFile> files,
        string clientDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct);

    /// <summary>
    /// Discards partial downloads left behind in <paramref name="clientDirectory"/> by a failed pass.
    /// </summary>
    void DiscardPendingDownloads(string clientDirectory);
}
