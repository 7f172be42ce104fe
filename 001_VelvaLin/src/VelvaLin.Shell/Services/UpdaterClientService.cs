/*
 * Drives the game client's install, update, pause, file check and launch, turning updater runs and
 * process polling into a sequence of ClientSnapshot values. Each user action either starts an
 * updater run through NewWork, which cancels the previous run and bumps _generation, or launches
 * the game and starts a polling loop. Progress reports, results and errors are published only
 * while their generation still matches, so a superseded run never overwrites newer state. Manifest
 * stamps let a background check skip releases it has already verified, and let a check during play
 * notice a new release.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using VelvaLin.Game.Services;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Updater.Composition;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Manifest;
using VelvaLin.Updater.Internal;
using VelvaLin.Updater.Models;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Настоящий клиент игры: установка, обновление, пауза и продолжение, проверка файлов
/// через апдейтер (<see cref="UpdaterServices"/>), запуск игры и слежение за ней
/// через <see cref="IGameLauncher"/>. Каждое изменение публикуется снимком с <c>IsReal = true</c>.
/// </summary>
/// <remarks>
/// Создаётся и вызывается в UI-потоке: продолжения после <c>await</c> и
/// <see cref="Progress{T}"/> возвращаются в его контекст синхронизации, поэтому состояние
/// сервиса меняется только там.
/// </remarks>
public sealed class UpdaterClientService : IClientService
{
    /// <summary>Период опроса запущенной игры.</summary>
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(1);

    /// <summary>Сколько опросов подряд игры не должно быть, чтобы считать её закрытой.</summary>
    private const int ExitConfirmTicks = 3;

    private readonly UpdaterServices _updater;
    private readonly IGameLauncher _launcher;
    /// <summary>
    /// Read on every use, so a changed folder setting takes effect at the next evaluation without
    /// rebuilding the service.
    /// </summary>
    private readonly Func<string> _gamePath;
    /// <summary>
    /// Read again at the start of each download and on each progress report from the download
    /// phase.
    /// </summary>
    private readonly Func<long?> _speedLimit;
    /// <summary>
    /// Owned by this service and disposed in Shutdown. It is used only for manifest stamp and patch
    /// description requests.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Stays in Update until InitializeAsync evaluates the folder.
    /// </summary>
    private ClientSnapshot _snapshot = new() { State = ClientState.Update, IsReal = true };

    /// <summary>Текущая работа апдейтера (оценка, загрузка, проверка) — отменяется паузой и сменой папки.</summary>
    private CancellationTokenSource? _work;

    /// <summary>Слежение за запущенной игрой.</summary>
    private CancellationTokenSource? _watch;

    /// <summary>Растёт с каждой новой работой: результат устаревшей работы не публикуется.</summary>
    private int _generation;

    /// <summary>Отметка манифеста на момент последней проверки клиента (для проверки во время игры).</summary>
    private string? _manifestStamp;

    /// <summary>Отметка релиза, о котором уже сказано во время игры: клиент по нему ещё не проверен.</summary>
    private string? _announcedStamp;

    /// <summary>
    /// Set only by Shutdown. ReadyDirectory, the background checks, progress reports and launches
    /// all test it before publishing.
    /// </summary>
    private bool _shutDown;

    public UpdaterClientService(UpdaterServices updater, IGameLauncher launcher, Func<string> gamePath,
        Func<long?> speedLimitBytesPerSecond)
    {
        _updater = updater;
        _launcher = launcher;
        _gamePath = gamePath;
        _speedLimit = speedLimitBytesPerSecond;
    }

    public ClientSnapshot Snapshot => _snapshot;

    public event EventHandler<ClientSnapshot>? SnapshotChanged;

    public event EventHandler<string>? Notification;

    public PatchInfo? LatestPatch { get; private set; }

    public Task InitializeAsync() => EvaluateAsync();

    public void Primary()
    {
        // States that need files start a quick download, Downloading pauses, and Ready or Running
        // launches. Verifying, Launching and any other state do nothing.
        switch (_snapshot.State)
        {
            case ClientState.NotInstalled:
            case ClientState.Update:
            case ClientState.Paused:
            case ClientState.Error:
                _ = DownloadAsync(VerifyMode.Quick);
                break;

            case ClientState.Downloading:
                Pause();
                break;

            case ClientState.Ready:
            case ClientState.Running:
                _ = LaunchAsync();
                break;
        }
    }

    public void CheckFiles()
    {
        // Offered only when no download, verification or game is active. Full mode runs with
        // downloading enabled, so mismatched files are repaired.
        if (_snapshot.State is ClientState.Ready or ClientState.Update or ClientState.Error)
        {
            _ = DownloadAsync(VerifyMode.Full);
        }
    }

    public void GamePathChanged()
    {
        Log.Information("Клиент: папка игры изменена на {Path} — проверяю заново", _gamePath());
        // CancelWork bumps the generation, so a run for the old folder drops its result. Clearing
        // the stamp forces the next background check to verify files again.
        CancelWork();
        StopWatch();
        _manifestStamp = null;
        LatestPatch = null;
        _ = EvaluateAsync();
    }

    public async Task<bool> CheckForUpdateAsync()
    {
        // Отметка манифеста (HEAD) не изменилась с прошлой проверки — нового релиза нет, файлы не перебираем.
        var stamp = await ManifestStamp.FetchAsync(_http, _updater.Options, _updater.GetOrderedMirrors(), CancellationToken.None);
        // A null stamp, when none could be fetched, never matches, so the check goes on to verify
        // files.
        if (stamp is not null && stamp == _manifestStamp)
        {
            return false;
        }

        // Background checks run only while idle in Ready or Update. During a download, an error or
        // play they report nothing.
        if (_shutDown || _snapshot.State is not (ClientState.Ready or ClientState.Update))
        {
            return false;
        }

        var dir = ClientDirectory();
        if (dir.Length == 0 || !_updater.IsConfigured)
        {
            return false;
        }

        // Фоновая проверка уступает работе игрока: начатая им работа отменяет проверку
        // (апдейтер выполняет проходы по одному), а результат устаревшей проверки отбрасывается.
        var (cts, generation) = NewWork();
        UpdateResult result;
        try
        {
            // With DownloadMismatches off and a null progress, this pass only counts what differs
            // and leaves the visible state alone until it finishes.
            result = await _updater.Updater.UpdateAsync(
                new UpdateRequest { ClientDirectory = dir, Mode = VerifyMode.Quick, DownloadMismatches = false },
                null,
                cts.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Клиент: фоновая проверка обновления не удалась");
            return false;
        }

        // The player may have started other work meanwhile. A changed generation, a shutdown or a
        // different state discards this result.
        if (generation != _generation || _shutDown || _snapshot.State is not (ClientState.Ready or ClientState.Update))
        {
            return false;
        }

        if (result.Outcome == UpdateOutcome.NeedsUpdate && result.Verification is { } verification)
        {
            Log.Information("Клиент: найдено обновление — {Files} файл(ов), {Bytes} байт",
                verification.Mismatches.Count, verification.BytesToDownload);
            // The snapshot carries the counts found, for example 3 mismatched files give
            // PendingFiles 3 and RequiredBytes equal to their total size.
            Publish(new ClientSnapshot
            {
                State = ClientState.Update,
                Kind = DownloadKind.Update,
                RequiredBytes = verification.BytesToDownload,
                PendingFiles = verification.Mismatches.Count,
                IsReal = true,
            });
            // Runs in the background. The patch description keyed by the manifest version becomes
            // LatestPatch when it arrives.
            _ = RefreshPatchAsync(result.Manifest?.Version);
            return true;
        }

        // After NeedsUpdate or a failure the old stamp stays, so the next call verifies files
        // again.
        if (result.Outcome == UpdateOutcome.UpToDate)
        {
            // Отметка снята до проверки: релиз, вышедший во время неё, следующая проверка не пропустит.
            _manifestStamp = stamp ?? _manifestStamp;
        }

        return false;
    }

    public async Task<bool> CheckPatchWhilePlayingAsync()
    {
        // Works only while Running and never touches files; it compares stamps alone.
        if (_shutDown || _snapshot.State != ClientState.Running || !_updater.IsConfigured)
        {
            return false;
        }

        string? stamp;
        try
        {
            stamp = await ManifestStamp.FetchAsync(_http, _updater.Options, _updater.GetOrderedMirrors(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Клиент: отметка манифеста не получена");
            return false;
        }

        if (stamp is null)
        {
            return false;
        }

        if (_manifestStamp is null && _announcedStamp is null)
        {
            // Первая отметка: сравнивать пока не с чем. Клиент по ней не проверен — после игры проверка пройдёт.
            _announcedStamp = stamp;
            return false;
        }

        // A stamp equal to the last verified one, or to the one already announced, is not reported
        // again.
        if (stamp == _manifestStamp || stamp == _announcedStamp)
        {
            return false;
        }

        Log.Information("Клиент: во время игры вышел новый патч ({Stamp})", stamp);
        _announcedStamp = stamp;
        // If the description cannot be fetched, the previous LatestPatch is kept; true is returned
        // either way.
        LatestPatch = await FetchPatchAsync(stamp) ?? LatestPatch;
        return true;
    }

    public void Shutdown()
    {
        // The flag is set first, so progress callbacks and continuations already queued see it.
        _shutDown = true;
        CancelWork();
        StopWatch();
        _http.Dispose();
    }

    public void DebugSetState(ClientState state)
    {
        // Work and polling are cancelled before the forced state is published, so neither can
        // overwrite it afterwards.
        CancelWork();
        StopWatch();
        Publish(new ClientSnapshot
        {
            State = state,
            Kind = state == ClientState.NotInstalled ? DownloadKind.Install : DownloadKind.Update,
            IsReal = true,
        });
    }

    // -------------------- оценка папки --------------------

    /// <summary>
    /// Определяет состояние клиента по папке: не задана, апдейтер не настроен, игра запущена,
    /// либо быстрая проверка файлов без загрузки.
    /// </summary>
    private async Task EvaluateAsync()
    {
        // ReadyDirectory has already published the reason whenever it returns null.
        if (ReadyDirectory() is not { } dir)
        {
            return;
        }

        // A game already running from this folder skips verification: the state becomes Running
        // and polling takes over.
        if (_launcher.IsClientRunning(dir))
        {
            Log.Information("Клиент: игра уже запущена из {Dir}", dir);
            Publish(new ClientSnapshot { State = ClientState.Running, IsReal = true });
            StartWatch(dir);
            return;
        }

        var (cts, generation) = NewWork();
        // Kind is carried over, so a pending install is still shown as an install while verifying.
        Publish(new ClientSnapshot { State = ClientState.Verifying, Kind = _snapshot.Kind, IsReal = true });

        UpdateResult result;
        try
        {
            result = await _updater.Updater.UpdateAsync(
                new UpdateRequest { ClientDirectory = dir, Mode = VerifyMode.Quick, DownloadMismatches = false },
                CreateProgress(generation, DownloadKind.Update),
                cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            // An error from a superseded run is logged but not published.
            if (generation == _generation)
            {
                PublishError(ClientErrorKind.Unexpected, ex.Message, DownloadKind.Update);
            }

            Log.Error(ex, "Клиент: проверка папки {Dir} упала", dir);
            return;
        }

        if (generation != _generation)
        {
            return;
        }

        switch (result.Outcome)
        {
            case UpdateOutcome.UpToDate:
            case UpdateOutcome.Updated:
                Log.Information("Клиент в {Dir} готов к запуску", dir);
                Publish(new ClientSnapshot { State = ClientState.Ready, IsReal = true });
                // Stores the current manifest stamp in the background, so later background checks
                // can skip an unchanged release.
                _ = RefreshStampAsync();
                break;

            case UpdateOutcome.NeedsUpdate:
                PublishNeedsUpdate(dir, result);
                _ = RefreshPatchAsync(result.Manifest?.Version);
                break;

            // Any other outcome is a failure, classified through MapError.
            default:
                PublishFailure(result, DownloadKind.Update);
                break;
        }
    }

    /// <summary>
    /// Клиенту нужны файлы: пустая папка — установка; прерванная загрузка в этой папке —
    /// пауза с уже скачанной долей; иначе — обновление.
    /// </summary>
    private void PublishNeedsUpdate(string dir, UpdateResult result)
    {
        var verification = result.Verification;
        var bytes = verification?.BytesToDownload ?? 0;
        var files = verification?.Mismatches.Count ?? 0;
        // A missing or empty folder means a fresh install.
        var kind = IsEmptyFolder(dir) ? DownloadKind.Install : DownloadKind.Update;

        var interrupted = LoadInterrupted(dir, result.Manifest?.Version);
        // Paused is shown only when the saved pending bytes cover what is still needed. For
        // example, 800 MB pending at interruption and 300 MB still needed give 500 MB done and a
        // progress of 0.625. If more is needed than was pending, the record is ignored.
        if (interrupted is { BytesPending: > 0 } pending && pending.BytesPending >= bytes)
        {
            var done = pending.BytesPending - bytes;
            Log.Information("Клиент: прерванная загрузка в {Dir} — осталось {Files} файл(ов)", dir, files);
            Publish(new ClientSnapshot
            {
                State = ClientState.Paused,
                Kind = kind,
                Progress = (double)done / pending.BytesPending,
                BytesDone = done,
                BytesTotal = pending.BytesPending,
                FilesDone = Math.Max(0, pending.FilesPending - files),
                FilesTotal = pending.FilesPending,
                RequiredBytes = bytes,
                PendingFiles = files,
                IsReal = true,
            });
            return;
        }

        Log.Information("Клиенту в {Dir} нужны {Files} файл(ов), {Bytes} байт", dir, files, bytes);
        Publish(new ClientSnapshot
        {
            State = kind == DownloadKind.Install ? ClientState.NotInstalled : ClientState.Update,
            Kind = kind,
            RequiredBytes = bytes,
            PendingFiles = files,
            IsReal = true,
        });
    }

    private InterruptedDownloadRecord? LoadInterrupted(string dir, string? manifestVersion)
    {
        try
        {
            var record = _updater.StateStore.Load().InterruptedDownload;
            if (record is null || !ClientPaths.SameDirectory(record.ClientDirectory, dir))
            {
                return null;
            }

            // The record must belong to this folder. When the manifest version is known it must
            // match too; with a null version the folder match alone is enough. Any read failure
            // counts as no record.
            return manifestVersion is null || record.ManifestVersion == manifestVersion ? record : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Клиент: запись о прерванной загрузке не прочитана");
            return null;
        }
    }

    // -------------------- загрузка и проверка файлов --------------------

    /// <summary>
    /// Проверка и докачка файлов: <see cref="VerifyMode.Quick"/> — установка, обновление и
    /// продолжение; <see cref="VerifyMode.Full"/> — «проверить файлы» с исправлением.
    /// </summary>
    private async Task DownloadAsync(VerifyMode mode)
    {
        if (ReadyDirectory() is not { } dir)
        {
            return;
        }

        // A Full check is always shown as an update. A resumed Paused or Error run keeps its
        // earlier kind; otherwise an empty folder means install.
        var kind = mode == VerifyMode.Full
            ? DownloadKind.Update
            : _snapshot.State switch
            {
                ClientState.NotInstalled => DownloadKind.Install,
                ClientState.Paused or ClientState.Error => _snapshot.Kind,
                _ => IsEmptyFolder(dir) ? DownloadKind.Install : DownloadKind.Update,
            };

        var (cts, generation) = NewWork();
        // The limit is applied before the run starts, and progress reports refresh it while
        // downloading.
        _updater.BandwidthLimiter.BytesPerSecond = _speedLimit();
        // Built with `with`, so a resumed download keeps its earlier progress and counts until the
        // first report. A Full check restarts progress at zero, and both modes clear earlier
        // errors and completion figures.
        Publish(_snapshot with
        {
            State = mode == VerifyMode.Full ? ClientState.Verifying : ClientState.Downloading,
            Kind = kind,
            Progress = mode == VerifyMode.Full ? 0 : _snapshot.Progress,
            SpeedMBps = 0,
            Eta = null,
            ErrorKind = ClientErrorKind.None,
            ErrorMessage = null,
            CompletedIn = null,
            CompletedBytes = null,
            IsReal = true,
        });
        Log.Information("Клиент: {Action} в {Dir}", mode == VerifyMode.Full ? "полная проверка файлов" : "загрузка", dir);

        var clock = Stopwatch.StartNew();
        UpdateResult result;
        try
        {
            result = await _updater.Updater.UpdateAsync(
                new UpdateRequest { ClientDirectory = dir, Mode = mode, DownloadMismatches = true },
                CreateProgress(generation, kind),
                cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Пауза, смена папки или выход: апдейтер оставил запись о недокачке.
            Log.Information("Клиент: загрузка остановлена");
            return;
        }
        catch (Exception ex)
        {
            if (generation == _generation)
            {
                PublishError(ClientErrorKind.Unexpected, ex.Message, kind);
            }

            Log.Error(ex, "Клиент: загрузка в {Dir} упала", dir);
            return;
        }

        // A newer action replaced this run, and publishing now would overwrite that action's
        // state.
        if (generation != _generation)
        {
            return;
        }

        clock.Stop();
        switch (result.Outcome)
        {
            case UpdateOutcome.Updated:
                // CompletedBytes is the verification's BytesToDownload, the amount this run had to
                // fetch, and may be null.
                var bytes = result.Verification?.BytesToDownload;
                Log.Information("Клиент: загрузка завершена за {Elapsed}, {Bytes} байт", clock.Elapsed, bytes);
                Publish(new ClientSnapshot
                {
                    State = ClientState.Ready,
                    Kind = kind,
                    Progress = 1,
                    CompletedIn = clock.Elapsed,
                    CompletedBytes = bytes,
                    IsReal = true,
                });
                _ = RefreshStampAsync();
                break;

            case UpdateOutcome.UpToDate:
                Publish(new ClientSnapshot { State = ClientState.Ready, Kind = kind, IsReal = true });
                _ = RefreshStampAsync();
                break;

            // Files still differ after a downloading run. The result is shown as install, update
            // or paused exactly as after an evaluation.
            case UpdateOutcome.NeedsUpdate:
                PublishNeedsUpdate(dir, result);
                break;

            default:
                PublishFailure(result, kind);
                break;
        }
    }

    private void Pause()
    {
        Log.Information("Клиент: пауза загрузки");
        CancelWork();
        // The snapshot keeps its progress and byte counts, so the paused view shows how far the
        // download got. Primary resumes from Paused with a quick download.
        Publish(_snapshot with { State = ClientState.Paused, SpeedMBps = 0, Eta = null });
    }

    /// <summary>
    /// Ход работы апдейтера → снимок. Отчёты устаревшей работы отбрасываются; ограничение
    /// скорости перечитывается на каждом отчёте, чтобы новое значение из настроек действовало
    /// на идущую загрузку.
    /// </summary>
    private IProgress<UpdateProgress> CreateProgress(int generation, DownloadKind kind) =>
        new Progress<UpdateProgress>(p =>
        {
            if (generation != _generation || _shutDown)
            {
                return;
            }

            // Only the manifest, verification and download phases map to a state; reports from any
            // other phase are ignored.
            var state = p.Phase switch
            {
                UpdatePhase.FetchingManifest or UpdatePhase.Verifying => ClientState.Verifying,
                UpdatePhase.Downloading => ClientState.Downloading,
                _ => (ClientState?)null,
            };
            if (state is null)
            {
                return;
            }

            if (state == ClientState.Downloading)
            {
                _updater.BandwidthLimiter.BytesPerSecond = _speedLimit();
            }

            // Percent runs from 0 to 100 and becomes a fraction. Bytes per second become MiB per
            // second, so 5242880 B/s shows as 5.0.
            Publish(_snapshot with
            {
                State = state.Value,
                Kind = kind,
                Progress = p.Percent / 100d,
                SpeedMBps = p.BytesPerSecond / 1048576d,
                Eta = p.Eta,
                BytesDone = p.BytesDone,
                BytesTotal = p.BytesTotal,
                FilesDone = p.FilesDone,
                FilesTotal = p.FilesTotal,
                IsReal = true,
            });
        });

    // -------------------- ошибки --------------------

    private void PublishFailure(UpdateResult result, DownloadKind kind)
    {
        var errorKind = MapError(result);
        Log.Warning(result.Error, "Клиент: обновление не удалось ({Kind}): {Message}", errorKind, result.ErrorMessage);
        // Only a disk space failure supplies a new RequiredBytes; every other failure keeps the
        // snapshot's earlier value.
        PublishError(errorKind, result.ErrorMessage, kind,
            result.Error is InsufficientDiskSpaceException disk ? disk.Required : null);
    }

    /// <summary>
    /// Причина неудачи по тому, где прогон остановился: без манифеста — сеть;
    /// манифест есть, а проверки нет — проверка; дальше — загрузка. Сводная ошибка (патчер сдался
    /// после череды недоступных файлов) — по первой ошибке внутри.
    /// </summary>
    internal static ClientErrorKind MapError(UpdateResult result) => result.Error switch
    {
        AggregateException { InnerExceptions: [var inner, ..] } => MapError(result with { Error = inner }),
        UpdaterConfigurationException => ClientErrorKind.NotConfigured,
        InsufficientDiskSpaceException => ClientErrorKind.DiskSpace,
        GameRunningException => ClientErrorKind.GameRunning,
        _ when result.Manifest is null => ClientErrorKind.Network,
        _ when result.Verification is null => ClientErrorKind.Verify,
        HttpRequestException or RemoteFileException => ClientErrorKind.Network,
        _ when result.FailedFiles.Count > 0 => ClientErrorKind.Download,
        DownloadFailedException or IntegrityException or IOException => ClientErrorKind.Download,
        _ => ClientErrorKind.Unexpected,
    };

    /// <summary>
    /// Папка клиента, если с ней можно работать; иначе публикует, почему нельзя (папка не задана,
    /// апдейтер не настроен), и возвращает <see langword="null"/>.
    /// </summary>
    private string? ReadyDirectory()
    {
        if (_shutDown)
        {
            return null;
        }

        var dir = ClientDirectory();
        if (dir.Length == 0)
        {
            // When no folder is chosen, the state is shown as not installed rather than as an
            // error.
            Publish(new ClientSnapshot { State = ClientState.NotInstalled, Kind = DownloadKind.Install, IsReal = true });
            return null;
        }

        if (!_updater.IsConfigured)
        {
            PublishNotConfigured();
            return null;
        }

        return dir;
    }

    private void PublishNotConfigured()
    {
        // All configuration errors are joined into one message separated by spaces.
        var message = string.Join(" ", _updater.ConfigurationErrors);
        Log.Error("Клиент: апдейтер не настроен: {Errors}", message);
        PublishError(ClientErrorKind.NotConfigured, message, _snapshot.Kind);
    }

    /// <summary>
    /// When no size is supplied the current RequiredBytes is kept, so an earlier size stays visible
    /// in the error state.
    /// </summary>
    private void PublishError(ClientErrorKind kind, string? message, DownloadKind downloadKind, long? requiredBytes = null) =>
        Publish(_snapshot with
        {
            State = ClientState.Error,
            Kind = downloadKind,
            SpeedMBps = 0,
            Eta = null,
            ErrorKind = kind,
            ErrorMessage = message,
            RequiredBytes = requiredBytes ?? _snapshot.RequiredBytes,
            IsReal = true,
        });

    // -------------------- запуск игры --------------------

    private async Task LaunchAsync()
    {
        var dir = ClientDirectory();
        // Launching while already Running keeps the session time and the existing polling loop. A
        // failed launch restores whichever state came before.
        var wasRunning = _snapshot.State == ClientState.Running;
        var session = _snapshot.Session;
        // WatchAsync skips its ticks while this Launching state is shown, so an ongoing session is
        // not ended mid-launch.
        Publish(new ClientSnapshot { State = ClientState.Launching, IsReal = true });
        try
        {
            // Поведение окна после запуска применяет шелл (ShellViewModel), не ядро.
            await _launcher.LaunchClientAsync(CancellationToken.None, applyAfterLaunchBehavior: false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Клиент: игра не запустилась");
            Publish(new ClientSnapshot
            {
                State = wasRunning ? ClientState.Running : ClientState.Ready,
                Session = session,
                IsReal = true,
            });
            Notification?.Invoke(this, Loc.Instance.Get("toastLaunchFailed"));
            return;
        }

        // After a shutdown the successful launch is not published.
        if (_shutDown)
        {
            return;
        }

        Log.Information("Клиент: игра запущена из {Dir}", dir);
        // A fresh launch starts the session at zero; a relaunch while running keeps the elapsed
        // time.
        Publish(new ClientSnapshot { State = ClientState.Running, Session = wasRunning ? session : TimeSpan.Zero, IsReal = true });
        // Polling starts for a fresh launch, or when no loop is active.
        if (!wasRunning || _watch is null)
        {
            StartWatch(dir);
        }
    }

    /// <summary>
    /// Раз в секунду: время сессии растёт, а когда игра закрыта — клиент снова «готов».
    /// </summary>
    private void StartWatch(string dir)
    {
        // Any earlier loop is cancelled first and stops at its next cancellation check.
        StopWatch();
        var cts = new CancellationTokenSource();
        _watch = cts;
        _ = WatchAsync(dir, cts.Token);
    }

    private async Task WatchAsync(string dir, CancellationToken ct)
    {
        var missed = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(WatchInterval, ct);
                // Any state other than Running or Launching, such as a download started by the
                // player, ends the loop.
                if (_snapshot.State == ClientState.Launching)
                {
                    continue;
                }

                if (_snapshot.State != ClientState.Running)
                {
                    return;
                }

                // Обход процессов — не на потоке интерфейса.
                missed = await Task.Run(() => _launcher.IsClientRunning(dir), ct) ? 0 : missed + 1;
                // With one-second polls, three misses in a row mean about three seconds without
                // the process before Ready is published. A single tick that finds the process
                // resets the count.
                if (missed >= ExitConfirmTicks)
                {
                    Log.Information("Клиент: игра закрыта после {Session}", _snapshot.Session);
                    Publish(new ClientSnapshot { State = ClientState.Ready, IsReal = true });
                    return;
                }

                // Each tick while the game runs adds one interval to Session.
                Publish(_snapshot with { Session = _snapshot.Session + WatchInterval });
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Клиент: слежение за игрой остановилось");
        }
    }

    private void StopWatch()
    {
        // Cancelling before disposing lets the loop's pending Task.Delay observe the cancellation.
        _watch?.Cancel();
        _watch?.Dispose();
        _watch = null;
    }

    // -------------------- патч и отметка манифеста --------------------

    private async Task RefreshStampAsync()
    {
        try
        {
            // A null fetch keeps the old stamp. Errors are only logged at debug level, because the
            // stamp is just an optimisation for later checks.
            _manifestStamp = await ManifestStamp.FetchAsync(
                _http, _updater.Options, _updater.GetOrderedMirrors(), CancellationToken.None) ?? _manifestStamp;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Клиент: отметка манифеста не получена");
        }
    }

    private async Task RefreshPatchAsync(string? cacheKey)
    {
        var patch = await FetchPatchAsync(cacheKey);
        // Nothing is published when the description is missing or equal to the current one.
        if (patch is null || patch == LatestPatch || _shutDown)
        {
            return;
        }

        // Описание патча — тоже часть состояния: подписчики перечитывают LatestPatch по снимку.
        LatestPatch = patch;
        Publish(_snapshot);
    }

    private async Task<PatchInfo?> FetchPatchAsync(string? cacheKey)
    {
        try
        {
            return await PatchInfo.FetchAsync(
                _http, _updater.Options, _updater.GetOrderedMirrors(), cacheKey, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Клиент: описание патча не получено");
            return null;
        }
    }

    // -------------------- общее --------------------

    private (CancellationTokenSource Cts, int Generation) NewWork()
    {
        // CancelWork bumps _generation first, so the returned value is the new one. For example,
        // while run 4 is active, NewWork makes the counter 5 and returns 5, and every later result
        // of run 4 mismatches.
        CancelWork();
        var cts = new CancellationTokenSource();
        _work = cts;
        return (cts, _generation);
    }

    private void CancelWork()
    {
        _generation++;
        // The source is cancelled and dropped; the run still holding it observes the cancellation
        // through its token.
        _work?.Cancel();
        _work = null;
    }

    private string ClientDirectory()
    {
        var dir = _gamePath()?.Trim() ?? string.Empty;
        // " D:\Games\L2\ " becomes "D:\Games\L2". Trailing separators are trimmed while a bare
        // root such as "C:\" is kept.
        return dir.Length == 0 ? string.Empty : Path.TrimEndingDirectorySeparator(dir);
    }

    private static bool IsEmptyFolder(string dir)
    {
        try
        {
            // A missing folder counts as empty, so an install is shown. If listing fails, the
            // folder is treated as not empty and an update is shown instead.
            return !Directory.Exists(dir) || !Directory.EnumerateFileSystemEntries(dir).Any();
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Publish(ClientSnapshot snapshot)
    {
        _snapshot = snapshot;
        // Every state change goes through here, and handlers run synchronously on the calling
        // thread.
        SnapshotChanged?.Invoke(this, snapshot);
    }
}
