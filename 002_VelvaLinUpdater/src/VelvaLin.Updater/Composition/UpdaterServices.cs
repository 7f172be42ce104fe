/*
 * Groups the updater, its persisted state store, options and network helpers into one immutable
 * record that callers read after setup.
 */
using System.Text.Json;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Diagnostics;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Net;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Composition;

public sealed record UpdaterServices
{
    public required IGameUpdater Updater { get; init; }

    public required IJsonFileStore<UpdaterState> StateStore { get; init; }

    public required UpdaterOptions Options { get; init; }

    public required IReadOnlyList<string> ConfigurationErrors { get; init; }

    /// <summary>
    /// True only when no configuration errors were collected.
    /// </summary>
    public bool IsConfigured => ConfigurationErrors.Count == 0;

    /// <summary>
    /// Null-forgiving default, so reading this before an init assignment yields null.
    /// </summary>
    public MirrorRanking MirrorRanking { get; init; } = null!;

    public IRemoteFileClient RemoteFiles { get; init; } = null!;

    public IBandwidthLimiter BandwidthLimiter { get; init; } = new TokenBucketBandwidthLimiter(null, null);

    /// <summary>
    /// Unless set, the mirror list is empty.
    /// </summary>
    public Func<IReadOnlyList<MirrorEndpoint>> GetOrderedMirrors { get; init; } = static () => [];
}
