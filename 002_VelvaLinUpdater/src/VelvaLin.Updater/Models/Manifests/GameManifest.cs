namespace VelvaLin.Updater.Models;

/// <summary>Normalised and validated manifest of the game client.</summary>
public sealed record GameManifest
{
    public required string Version { get; init; }

    public string? Branch { get; init; }

    public required string HashAlgorithm { get; init; }

    public required IReadOnlyList<ManifestFile> Files { get; init; }

    /// <summary>Fallback mirror bases named by the manifest itself.</summary>
    public IReadOnlyList<Uri> Mirrors { get; init; } = [];
}
