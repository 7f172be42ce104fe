namespace VelvaLin.Updater.Models;

/// <param name="File">Manifest entry that could not be installed.</param>
/// <param name="Error">Message recorded for this file.</param>
public sealed record FailedFile(ManifestFile File, string Error);

/// <summary>Outcome of a verify-and-update pass.</summary>
public sealed record UpdateResult
{
    public required UpdateOutcome Outcome { get; init; }

    public GameManifest? Manifest { get; init; }

    public VerificationReport? Verification { get; init; }

    public IReadOnlyList<FailedFile> FailedFiles { get; init; } = [];

    public string? ErrorMessage { get; init; }

    /// <summary>Originating exception, when one caused the failure.</summary>
    public Exception? Error { get; init; }

    /// <summary>True for <see cref="UpdateOutcome.UpToDate"/> and <see cref="UpdateOutcome.Updated"/>.</summary>
    public bool IsClientReady => Outcome is UpdateOutcome.UpToDate or UpdateOutcome.Updated;
}
