namespace VelvaLin.Updater.Models;

/// <summary>One file of the client as the manifest describes it, after normalisation.</summary>
public sealed record ManifestFile
{
    /// <summary>Path relative to the client folder, '/'-separated.</summary>
    public required string LocalPath { get; init; }

    /// <summary>Path on the mirror (relative to the mirror base) or an absolute URL.</summary>
    public required string RemotePath { get; init; }

    /// <summary>Installed size, in bytes.</summary>
    public required long Size { get; init; }

    /// <summary>Expected hash of the installed file, in the manifest's algorithm, normalised.</summary>
    public required string Hash { get; init; }

    /// <summary>Download length when the file is served packed.</summary>
    public long? PackedSize { get; init; }

    public bool VerifyHash { get; init; } = true;

    public bool QuickUpdate { get; init; }
}
