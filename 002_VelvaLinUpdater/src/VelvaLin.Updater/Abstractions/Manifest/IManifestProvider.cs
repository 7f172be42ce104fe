/*
 * Asynchronously supplies a game manifest, cancellable through the token.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IManifestProvider
{
    Task<GameManifest> GetManifestAsync(CancellationToken ct);
}
