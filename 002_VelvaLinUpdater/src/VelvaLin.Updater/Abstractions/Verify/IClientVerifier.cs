/*
 * Verifies a client directory against a manifest in a chosen mode, optionally filtered and
 * reporting progress.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IClientVerifier
{
    Task<VerificationReport> VerifyAsync(
        GameManifest manifest,
        string clientDirectory,
        VerifyMode mode,
        Func<ManifestFile, bool>? scope,
        IProgress<VerifyProgress>? progress,
        CancellationToken ct);
}
