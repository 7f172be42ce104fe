namespace VelvaLin.Updater.Models;

/// <summary>Outcome of downloading a patch bundle.</summary>
public sealed record PatchResult(
    IReadOnlyList<ManifestFile> Installed,
    IReadOnlyList<FailedFile> Failed)
{
    public bool IsSuccess => Failed.Count == 0;
}
