namespace VelvaLin.Updater.Models;

/// <summary>
/// One update run. A <see langword="null"/> manifest means "fetch it". <see cref="Scope"/> limits work to
/// the files it accepts.
/// </summary>
public sealed record UpdateRequest
{
    /// <summary>
    /// Required, so a request cannot be built without naming the client directory.
    /// </summary>
    public required string ClientDirectory { get; init; }

    public VerifyMode Mode { get; init; } = VerifyMode.Full;

    public bool DownloadMismatches { get; init; } = true;

    public Func<ManifestFile, bool>? Scope { get; init; }

    public GameManifest? Manifest { get; init; }
}
