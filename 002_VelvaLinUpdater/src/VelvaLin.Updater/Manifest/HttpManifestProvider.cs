/*
 * Fetches and parses the game manifest, either from one absolute address or from the same relative
 * path on each mirror in turn. GetManifestAsync validates the options, then runs up to
 * MaxAttemptsPerSource rounds. Each round calls BuildSources afresh, walks the sources, returns
 * the first manifest that parses, and reports each mirror's success or failure to the mirror
 * provider. Another round follows only when some download error in the round was transient, after
 * a backoff delay measured on the injected TimeProvider. If every source fails, one
 * UpdaterException carries all the collected failures and a hint chosen by their kind.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Download;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Net;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Загрузка манифеста с учётом зеркал и повторных попыток.
/// </summary>
public sealed class HttpManifestProvider : IManifestProvider
{
    private readonly IRemoteFileClient _client;
    private readonly IMirrorProvider _mirrors;
    private readonly IManifestParser _parser;
    private readonly UpdaterOptions _options;
    private readonly TimeProvider _time;

    /// <summary>
    /// Создаёт провайдер манифеста.
    /// </summary>
    public HttpManifestProvider(
        IRemoteFileClient client,
        IMirrorProvider mirrors,
        IManifestParser parser,
        UpdaterOptions options,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(parser);
        ArgumentNullException.ThrowIfNull(options);

        _client = client;
        _mirrors = mirrors;
        _parser = parser;
        _options = options;
        // A null time provider falls back to the system clock; it is used only for the backoff
        // wait.
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public async Task<GameManifest> GetManifestAsync(CancellationToken ct)
    {
        // Configuration errors are raised before any network access, joined one per line.
        var errors = _options.Validate();
        if (errors.Count > 0)
        {
            throw new UpdaterConfigurationException(string.Join(Environment.NewLine, errors));
        }

        // A zero or negative setting still gives one round; for example, 3 means up to three
        // passes over all sources.
        var rounds = Math.Max(1, _options.MaxAttemptsPerSource);
        var failures = new List<Exception>();

        for (var round = 1; round <= rounds; round++)
        {
            // Rebuilt every round rather than once, so each round uses the order GetOrderedMirrors
            // returns at that moment.
            var sources = BuildSources();
            var anyTransient = false;

            foreach (var (uri, mirror) in sources)
            {
                // Cancellation is checked before each source; cancellation thrown by the client or
                // parser is not caught here and ends the whole call.
                ct.ThrowIfCancellationRequested();
                try
                {
                    var content = await _client.GetStringAsync(uri, ct).ConfigureAwait(false);
                    // Parse turns unexpected parser exceptions into ManifestFormatException, so
                    // they reach the second catch; mirror is null for an absolute manifest
                    // address, so nothing is reported.
                    var manifest = Parse(content);
                    if (mirror is not null)
                    {
                        _mirrors.ReportSuccess(mirror);
                    }
                    return manifest;
                }
                catch (RemoteFileException ex)
                {
                    failures.Add(ex);
                    // Only transient download errors justify another round; format errors never
                    // set this flag.
                    anyTransient |= ex.IsTransient;
                    if (mirror is not null)
                    {
                        _mirrors.ReportFailure(mirror);
                    }
                }
                catch (ManifestFormatException ex)
                {
                    // Rewrapped with the source address up to its path, without the query, so the
                    // aggregated failures show which source sent the bad manifest.
                    failures.Add(new ManifestFormatException(
                        $"Манифест с «{uri.GetLeftPart(UriPartial.Path)}» не разобран: {ex.Message}",
                        ex));
                    if (mirror is not null)
                    {
                        _mirrors.ReportFailure(mirror);
                    }
                }
            }

            // With rounds = 3: if round 1 has a transient error, the code waits and runs round 2;
            // if round 2 fails only with non-transient errors, it stops early.
            if (!anyTransient || round >= rounds)
            {
                break;
            }

            // Negative delay settings are clamped to zero, and a zero delay skips the wait.
            var delay = RetryBackoff.GetDelay(
                round,
                Math.Max(0, _options.RetryBaseDelayMs),
                Math.Max(0, _options.RetryMaxDelayMs));
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, _time, ct).ConfigureAwait(false);
            }
        }

        // The "corrupt on server" hint applies only when at least one failure was recorded and
        // every failure is a format error; any download error selects the connection hint.
        var corruptFormat = failures.Count > 0 && failures.TrueForAll(e => e is ManifestFormatException);
        var reason = corruptFormat
            ? " Список файлов на сервере повреждён или имеет неизвестный формат — попробуйте позже."
            : " Проверьте подключение к интернету и повторите попытку.";
        throw new UpdaterException(
            "Не удалось получить список файлов клиента ни с одного зеркала." + reason,
            failures.Count > 0 ? new AggregateException(failures) : null);
    }

    /// <summary>
    /// The parser's own ManifestFormatException and cancellation pass through unchanged; any other
    /// exception becomes a ManifestFormatException.
    /// </summary>
    private GameManifest Parse(string content)
    {
        try
        {
            return _parser.Parse(content);
        }
        catch (Exception ex) when (
            ex is not ManifestFormatException and not OperationCanceledException)
        {
            throw new ManifestFormatException($"Некорректный манифест: {ex.Message}", ex);
        }
    }

    /// <summary>Список источников манифеста в порядке попыток (абсолютные URI для HttpClient).</summary>
    internal IReadOnlyList<(Uri Uri, MirrorEndpoint? Mirror)> BuildSources()
    {
        // A null setting becomes empty and is rejected below as an invalid address.
        var manifestRef = _options.ManifestUrl?.Trim() ?? string.Empty;
        // When the setting parses as an absolute address, the mirrors are bypassed and a single
        // source with no mirror is returned.
        var absolute = MirrorProvider.TryParseHttpUri(manifestRef);

        if (absolute is not null)
        {
            return [(absolute, null)];
        }

        var relative = manifestRef.TrimStart('/');
        if (relative.Length == 0 || !Uri.TryCreate(relative, UriKind.Relative, out var rel))
        {
            throw new UpdaterConfigurationException(
                $"Некорректный адрес манифеста (updater.json → manifestUrl): «{manifestRef}».");
        }

        var list = new List<(Uri, MirrorEndpoint?)>();
        // Mirrors whose bases resolve to the same manifest URI are tried once, by the first mirror
        // in order.
        var seen = new HashSet<Uri>();

        foreach (var mirror in _mirrors.GetOrderedMirrors())
        {
            // Приводим базу к виду с завершающим «/» → относительный путь разрешится в манифест
            // именно этого зеркала, а не подставится через опущенный последний сегмент базы.
            var uri = new Uri(MirrorProvider.NormalizeBaseUri(mirror.BaseUri), rel);
            if (seen.Add(uri))
            {
                list.Add((uri, mirror));
            }
        }

        // This is reached only when GetOrderedMirrors yields nothing, since the first resolved URI
        // is always new.
        if (list.Count == 0)
        {
            throw new UpdaterConfigurationException(
                "Не задано ни одного зеркала для скачивания клиента (updater.json → mirrors).");
        }

        return list;
    }
}
