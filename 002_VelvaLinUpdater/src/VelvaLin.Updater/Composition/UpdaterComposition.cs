/*
 * Builds the updater's object graph from options and paths, with optional overrides for the clock,
 * request decorators, file URL resolver and inner HTTP handler. One hasher, clock, mirror provider
 * and verification cache are shared by the components that take them, so mirror order, cached
 * verification results and time stay consistent between verifying, patching and updating. Network
 * access is layered as a plain HTTP client wrapped by a fragmented client, and downloads add
 * bandwidth throttling on top. The finished graph is returned as one services object.
 */
namespace VelvaLin.Updater.Composition;

using System.Net.Http;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Diagnostics;
using VelvaLin.Updater.Download;
using VelvaLin.Updater.Hashing;
using VelvaLin.Updater.Install;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Manifest;
using VelvaLin.Updater.Net;
using VelvaLin.Updater.Options;
using VelvaLin.Updater.Orchestration;
using VelvaLin.Updater.Patching;
using VelvaLin.Updater.Storage;
using VelvaLin.Updater.Verify;

/// <summary>
/// Single place where the launcher's concrete object graph is assembled.
///
/// Every class elsewhere in the updater depends on abstractions and is constructed by whoever owns it,
/// so wiring the pieces together happens exactly once, here.
/// </summary>
public static class UpdaterComposition
{
    /// <summary>
    /// Builds the complete service graph from explicit configuration.
    ///
    /// The optional collaborators let tests substitute fakes; everything else is constructed here.
    /// A single shared <see cref="TimeProvider"/> drives time for the components that need a clock.
    /// </summary>
    public static UpdaterServices Create(
        UpdaterOptions options,
        UpdaterPaths paths,
        IGameProcessDetector? gameProcessDetector = null,
        IEnumerable<IRequestDecorator>? requestDecorators = null,
        IFileUrlResolver? fileUrlResolver = null,
        TimeProvider? timeProvider = null,
        HttpMessageHandler? innerHandler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(paths);

        // Falls back to the system clock when no provider is supplied, so tests can pass a
        // controllable one.
        var clock = timeProvider ?? TimeProvider.System;
        var hasher = new FileHasherProvider();
        // Materialized once so both HTTP client factory calls receive the same decorator list
        // instead of enumerating the caller's sequence twice; null stays null.
        var requestDecoratorList = requestDecorators is null ? null : requestDecorators.ToList();

        var remoteHttpClient = new HttpRemoteFileClient(
            UpdaterHttpClientFactory.Create(options, requestDecoratorList, innerHandler), options);
        var fragmentedRemoteFiles = new FragmentedRemoteFileClient(
            remoteHttpClient, UpdaterHttpClientFactory.CreateFragmented(options, requestDecoratorList, innerHandler));
        // Manifest fetching and downloads go through the fragmented client, while mirror ranking
        // receives both the plain and the fragmented client.
        IRemoteFileClient remoteFiles = fragmentedRemoteFiles;
        var mirrorProvider = new MirrorProvider(options);
        var manifestParserSelector = new ManifestParserSelector(hasher, options);
        var mirrorRanking = new MirrorRanking(remoteHttpClient, mirrorProvider, options, clock, fragmentedRemoteFiles);
        var manifestProvider = new RankedManifestProvider(
            new HttpManifestProvider(remoteFiles, mirrorProvider, manifestParserSelector, options, clock),
            mirrorRanking);

        // One replacer instance backs both the atomic file writer and the package installer.
        var atomicFileReplacer = new AtomicFileReplacer();
        var fileWriter = new AtomicFileWriter(atomicFileReplacer);
        var verificationCache = new VerificationCache(paths.VerificationCacheFile, fileWriter);
        var stateStore = new JsonFileStore<UpdaterState>(
            paths.StateFile,
            writer: fileWriter,
            timeProvider: clock);
        var verifier = new ClientVerifier(
            hasher, verificationCache, options, timeProvider: clock, mediaProbe: new SystemStorageMediaProbe());

        // A caller-supplied resolver takes precedence over the mirror-based default.
        var urlResolver = fileUrlResolver ?? new MirrorFileUrlResolver(mirrorProvider, options);
        // The same limiter instance is exposed in the returned services, so changing its rate
        // there throttles this downloader.
        var bandwidthLimiter = new TokenBucketBandwidthLimiter(clock);
        var downloader = new ResumableFileDownloader(
            new ThrottledRemoteFileClient(remoteFiles, bandwidthLimiter), mirrorProvider, options, clock);
        var packageInstaller = new PackageInstaller(options, atomicFileReplacer);
        var patcher = new ClientPatcher(
            urlResolver, downloader, packageInstaller, hasher, verificationCache, options,
            new SystemDiskSpaceProbe(), clock, mirrorProvider);
        var gameUpdater = new GameUpdater(
            manifestProvider, verifier, patcher, verificationCache, stateStore, options, gameProcessDetector, clock);

        // ConfigurationErrors is computed only after every component has been constructed, and
        // GetOrderedMirrors is bound to the same mirror provider the other services use.
        return new UpdaterServices
        {
            Updater = gameUpdater,
            StateStore = stateStore,
            Options = options,
            BandwidthLimiter = bandwidthLimiter,
            ConfigurationErrors = options.Validate(),
            MirrorRanking = mirrorRanking,
            GetOrderedMirrors = mirrorProvider.GetOrderedMirrors,
            RemoteFiles = remoteFiles
        };
    }
}
