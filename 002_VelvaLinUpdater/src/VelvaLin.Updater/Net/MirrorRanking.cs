using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Net;

/// <summary>Результат одной пробы зеркала.</summary>
/// <param name="Mirror">Зеркало.</param>
/// <param name="Ok">Проба удалась: получены байты.</param>
/// <param name="Bytes">Сколько байт реально прочитано за окно.</param>
/// <param name="Elapsed">Сколько заняла проба.</param>
/// <param name="ChunkBytes">Дробный блок, если зеркало принимает заголовок <c>Range</c>; иначе — <c>null</c>.</param>
public sealed record MirrorProbeResult(MirrorEndpoint Mirror, bool Ok, long Bytes, TimeSpan Elapsed, int? ChunkBytes = null)
{
    /// <summary>Скорость пробы, байт/с.</summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 0 ? Bytes / Elapsed.TotalSeconds : double.MaxValue;
}

/// <summary>
/// Параллельная проба зеркал манифеста. Каждое зеркало получает короткое окно (~256 КБ) начала файла манифеста
/// — по нему оцениваются и связность, и пропускная способность. Результат пробы задаёт порядок зеркал <see cref="MirrorProvider"/>.
///
/// Если проба оборвалась, успев получить немного байт, <see cref="FragmentedRemoteFileClient.ProbeAsync"/> перепробует
/// зеркало запросами <c>Range</c> — иногда это переворачивает ответ «зеркало недоступно» в «зеркало даёт дробление».
/// </summary>
public sealed class MirrorRanking
{
    /// <summary>Сколько байт читает одна проба.</summary>
    internal const int ProbeBytes = 262144;

    /// <summary>Проба, оборвавшаяся не дальше этого числа байт, перепробуется запросами <c>Range</c>.</summary>
    internal const long CutShortBytes = 65536L;

    /// <summary>Потолок ожидания одной пробы: зеркало отсекается по времени, а не «самое быстрое выигрывает».</summary>
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(4);

    /// <summary>Дополнительное время, которое остальные пробы получают после первого успеха.</summary>
    internal static readonly TimeSpan Grace = TimeSpan.FromSeconds(1);

    /// <summary>Время пробы, отделяющее «результат случайный» от «результат отражает возможности зеркала».</summary>
    internal static readonly TimeSpan SignificantTime = TimeSpan.FromMilliseconds(250);

    private readonly IRemoteFileClient _client;
    private readonly FragmentedRemoteFileClient? _fragmented;
    private readonly MirrorProvider _mirrors;
    private readonly UpdaterOptions _options;
    private readonly TimeProvider _time;

    private readonly object _lock = new();
    /// <summary>
    /// The run shared by all callers. Concurrent callers await the same probes.
    /// </summary>
    private Task? _ranked;

    /// <summary>Результаты последнего прогона проб.</summary>
    public IReadOnlyList<MirrorProbeResult> LastResults { get; private set; } = [];

    public MirrorRanking(
        IRemoteFileClient client,
        MirrorProvider mirrors,
        UpdaterOptions options,
        TimeProvider? timeProvider = null,
        FragmentedRemoteFileClient? fragmented = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(options);

        _client = client;
        _fragmented = fragmented;
        _mirrors = mirrors;
        _options = options;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>Все ли пробы последнего прогона упали.</summary>
    public bool AllFailed => LastResults.Count > 0 && LastResults.All(r => !r.Ok);

    /// <summary>Перепробовать зеркала и переставить их, независимо от прошлых проб.</summary>
    public Task RerankAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // Replaces the cached run unconditionally, so later EnsureRankedAsync calls return
            // this one.
            _ranked = RankAsync(ct);
            return _ranked;
        }
    }

    /// <summary>
    /// Разовая проба: запускается один раз за жизнь <see cref="MirrorRanking"/>, заново — только если прошлая была отменена.
    /// Один зеркальный адрес без клиента дробления пробы не стоит — сравнивать нечего.
    /// </summary>
    public Task EnsureRankedAsync(CancellationToken ct)
    {
        lock (_lock)
        {
            // A faulted run is kept and returned again. Only cancellation starts a new one.
            if (_ranked is null || _ranked.IsCanceled)
                _ranked = RankAsync(ct);

            return _ranked;
        }
    }

    private async Task RankAsync(CancellationToken ct)
    {
        var targets = BuildTargets();
        // With no targets, or one mirror and no fragmented client, nothing changes: the order
        // stays as configured and LastResults stays empty.
        if (targets.Count == 0 || (targets.Count < 2 && _fragmented is null))
            return;

        var results = await ProbeAsync(targets, ct).ConfigureAwait(false);
        // Reached only after a completed probe. On cancellation ProbeAsync throws, so the results
        // and the order stay as before.
        LastResults = results;
        Apply(results);
    }

    /// <summary>Файл пробы на каждом зеркале — тот же относительный путь манифеста; абсолютный манифест не трогаем.</summary>
    internal IReadOnlyList<(MirrorEndpoint Mirror, Uri Uri)> BuildTargets()
    {
        // An absolute manifest URL is not served from the mirrors, so there is nothing to probe.
        var manifest = _options.ManifestUrl?.Trim() ?? string.Empty;
        if (manifest.Length == 0 || MirrorProvider.TryParseHttpUri(manifest) is not null)
            return [];

        if (!Uri.TryCreate(manifest.TrimStart('/'), UriKind.Relative, out var relative))
            return [];

        return _mirrors.Mirrors
            .Select(m => (Mirror: m, Uri: new Uri(MirrorProvider.NormalizeBaseUri(m.BaseUri), relative)))
            .ToList();
    }

    /// <summary>
    /// Окно пробы. Все зеркала пробуются параллельно не дольше <see cref="ProbeTimeout"/>; после первого успеха
    /// остальным даётся ещё <see cref="Grace"/>, так что зависшее зеркало не задерживает весь прогон.
    /// </summary>
    internal async Task<IReadOnlyList<MirrorProbeResult>> ProbeAsync(
        IReadOnlyList<(MirrorEndpoint Mirror, Uri Uri)> targets,
        CancellationToken ct)
    {
        // Both the caller's cancellation and the timeout stop the probes.
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(ProbeTimeout);

        // Interlocked.Exchange lets only the first successful probe shorten the deadline.
        var graceStarted = 0;
        var results = await Task.WhenAll(targets.Select(async t =>
        {
            var result = await ProbeOneAsync(t.Mirror, t.Uri, probeCts.Token).ConfigureAwait(false);
            if (result.Ok && Interlocked.Exchange(ref graceStarted, 1) == 0)
            {
                try
                {
                    // CancelAfter reschedules rather than adds. A first success at 3.9 s moves
                    // cancellation to 4.9 s, past ProbeTimeout.
                    probeCts.CancelAfter(Grace);
                }
                catch (ObjectDisposedException)
                {
                    // Источник отмены уже закрыт: окно Grace не нужно.
                }
            }

            // Проба оборвалась, успев получить немного байт: перепробовать зеркало запросами Range.
            if (!result.Ok
                && result.Bytes is > 0 and <= CutShortBytes
                && _fragmented is not null)
            {
                var started = _time.GetTimestamp();
                // Uses ct rather than probeCts.Token, so neither the probe timeout nor Grace
                // bounds this probe. Its time is added to Elapsed.
                var chunk = await _fragmented.ProbeAsync(t.Uri, ct).ConfigureAwait(false);
                if (chunk is { } size)
                    result = result with { Ok = true, Elapsed = result.Elapsed + _time.GetElapsedTime(started), ChunkBytes = size };
            }

            return result;
        }))
            .ConfigureAwait(false);

        // ProbeOneAsync turns cancellation into failed results, so without this check a cancelled
        // caller would get a full set of failures applied as real results.
        ct.ThrowIfCancellationRequested();
        return results;
    }

    private async Task<MirrorProbeResult> ProbeOneAsync(MirrorEndpoint mirror, Uri uri, CancellationToken ct)
    {
        var started = _time.GetTimestamp();
        var received = 0L;

        try
        {
            await using var content = await _client.OpenReadAsync(uri, offset: 0, ct).ConfigureAwait(false);

            // The loop stops once at least 262144 bytes arrive. The last read can push the total
            // up to 64 KB past that.
            var buffer = new byte[64 * 1024];
            while (received < ProbeBytes)
            {
                var read = await content.Stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0)
                    break;

                received += read;
            }

            // Ok needs at least one byte.
            return new MirrorProbeResult(mirror, Ok: received > 0, received, _time.GetElapsedTime(started));
        }
        // Любое падение пробы — неудачная проба зеркала, а не ошибка обновления.
        catch (Exception)
        {
            // A timeout mid-read lands here with Ok false but keeps the byte count. That count
            // decides the Range retry, even if 200 KB had arrived.
            return new MirrorProbeResult(mirror, Ok: false, received, _time.GetElapsedTime(started));
        }
    }

    /// <summary>
    /// Итог пробы: включает или выключает дробление по зеркалам, задаёт порядок зеркал и сообщает
    /// <see cref="MirrorProvider"/> об успехах и отказах. Лидер меняется только когда его проба длилась дольше
    /// <see cref="MirrorRanking.SignificantTime"/>, а другое зеркало оказалось вдвое быстрее.
    /// </summary>
    internal void Apply(IReadOnlyList<MirrorProbeResult> results)
    {
        // Дробление включается только на зеркалах, для которых проба Range дала размер блока.
        if (_fragmented is not null)
        {
            foreach (var result in results)
            {
                // Failed or non-Range mirrors are disabled, undoing an earlier run's Enable.
                if (result.Ok && result.ChunkBytes is { } chunk)
                    _fragmented.Enable(result.Mirror.BaseUri, chunk);
                else
                    _fragmented.Disable(result.Mirror.BaseUri);
            }
        }

        var ok = results.Where(r => r.Ok && r.ChunkBytes is null).ToList();
        // Дробимые зеркала ставятся после сплошных.
        var fragmented = results.Where(r => r.Ok && r.ChunkBytes is not null).Select(r => r.Mirror).ToList();

        if (ok.Count == 0 && fragmented.Count == 0)
            return;

        var okOrder = new List<MirrorEndpoint>();
        if (ok.Count > 0)
        {
            // The first candidate is the first ok mirror in settings order. Each later one is
            // compared with the current leader. Example: a leader at 400 ms and 655 KB/s yields to
            // a mirror above 1.31 MB/s. A leader at 250 ms or less is never replaced.
            var leader = ok[0];
            foreach (var candidate in ok.Skip(1))
            {
                if (leader.Elapsed > SignificantTime && candidate.BytesPerSecond > leader.BytesPerSecond * 2)
                    leader = candidate;
            }

            okOrder = [leader.Mirror, .. ok.Where(r => r != leader).Select(r => r.Mirror)];
        }

        // Mirrors whose probe failed are absent here, so SetPreferredOrder appends them in
        // settings order. ReportFailure then pushes them behind the healthy ones.
        _mirrors.SetPreferredOrder(okOrder.Concat(fragmented).ToList());

        foreach (var result in results)
        {
            if (result.Ok)
                _mirrors.ReportSuccess(result.Mirror);
            else
                _mirrors.ReportFailure(result.Mirror);
        }
    }
}
