/*
 * Wraps another manifest provider so that mirror ranking is awaited before every manifest fetch.
 * If EnsureRankedAsync throws or is cancelled, the inner provider is never called.
 */
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Net;

namespace VelvaLin.Updater.Manifest;

public sealed class RankedManifestProvider : IManifestProvider
{
    private readonly IManifestProvider _inner;
    private readonly MirrorRanking _ranking;

    public RankedManifestProvider(IManifestProvider inner, MirrorRanking ranking)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(ranking);

        _inner = inner;
        _ranking = ranking;
    }

    public async Task<GameManifest> GetManifestAsync(CancellationToken ct)
    {
        await _ranking.EnsureRankedAsync(ct).ConfigureAwait(false);
        return await _inner.GetManifestAsync(ct).ConfigureAwait(false);
    }
}
