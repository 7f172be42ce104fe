/*
 * Runs one update of a game client: it takes a manifest from the request or fetches it from the
 * manifest provider, verifies the client folder against it, and downloads mismatched files through
 * the patcher. Ordinary failures come back as an UpdateResult rather than an exception.
 * UpdateAsync checks the inputs and the server options, then moves the work to the thread pool.
 * There, RunGatedAsync lets only one run proceed at a time and loads the verification cache before
 * each run and saves it after. RunAsync records outcomes in a persisted UpdaterState through
 * StateSession: the last verification, the time of the last full unscoped check, and an
 * interrupted-download record that a later run can resume. Cancellation through the caller's token
 * propagates as an exception, while throwing progress subscribers are silently ignored.
 */
using System.IO;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using static VelvaLin.Updater.Internal.ClientPaths;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;
using VelvaLin.Updater.Progress;

namespace VelvaLin.Updater.Orchestration;

/// <summary>
/// Оркестратор: сценарий «получить манифест → проверить → докачать».
/// </summary>
public sealed class GameUpdater : IGameUpdater
{
    private readonly IManifestProvider _manifests;
    private readonly IClientVerifier _verifier;
    private readonly IClientPatcher _patcher;
    private readonly IVerificationCache _cache;
    private readonly IJsonFileStore<UpdaterState> _stateStore;
    private readonly UpdaterOptions _options;
    /// <summary>
    /// Optional; when absent, IsGameRunning reports false and downloads proceed without a process
    /// check.
    /// </summary>
    private readonly IGameProcessDetector? _gameDetector;
    /// <summary>
    /// Source of every timestamp written to state and of the verification speed meter.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Single-slot semaphore held for a whole run, so runs on this instance never overlap on the
    /// cache or the state file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public GameUpdater(
        IManifestProvider manifests,
        IClientVerifier verifier,
        IClientPatcher patcher,
        IVerificationCache cache,
        IJsonFileStore<UpdaterState> stateStore,
        UpdaterOptions options,
        IGameProcessDetector? gameDetector = null,
        TimeProvider? timeProvider = null)
    {
        // Only the first six dependencies are required; the game detector and time provider may be
        // null.
        ArgumentNullException.ThrowIfNull(manifests);
        ArgumentNullException.ThrowIfNull(verifier);
        ArgumentNullException.ThrowIfNull(patcher);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(stateStore);
        ArgumentNullException.ThrowIfNull(options);

        _manifests = manifests;
        _verifier = verifier;
        _patcher = patcher;
        _cache = cache;
        _stateStore = stateStore;
        _options = options;
        _gameDetector = gameDetector;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Argument problems (null request, empty or malformed folder) throw; configuration, manifest,
    /// verification and patch errors come back as a Failed result.
    /// </summary>
    public async Task<UpdateResult> UpdateAsync(
        UpdateRequest request,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Normalized before anything else so differently spelled paths to the same folder produce
        // one string in state records.
        var clientDir = NormalizeClientDirectory(request.ClientDirectory);

        ct.ThrowIfCancellationRequested();

        // Настройки сервера нужны, если манифест придётся скачать или файлы докачать.
        if (request.Manifest is null || request.DownloadMismatches)
        {
            // Options are validated only when a network step can happen; a caller-supplied
            // manifest with DownloadMismatches off runs locally, so an unconfigured server does
            // not block a verify-only run.
            var invalid = _options.Validate();
            if (invalid.Count > 0)
            {
                // Each validation problem is appended with a single space, e.g. two problems "A"
                // and "B" become "…: A B".
                var message = "Сервер обновлений не настроен: " + string.Join(" ", invalid);
                return Fail(progress, message, new UpdaterConfigurationException(message));
            }
        }

        // Прогон уходит в пул потоков; отмену проверяет сам прогон.
        return await Task.Run(() => RunGatedAsync(request, clientDir, progress, ct), CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>Прогоны идут по одному; кеш проверки загружается перед прогоном и сохраняется после.</summary>
    private async Task<UpdateResult> RunGatedAsync(
        UpdateRequest request,
        string clientDir,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // The wait honours ct, so a cancelled caller queued behind another run throws without
        // touching the cache.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Loaded inside the gate so each run starts from the cache the previous run saved.
            TryLoadCache();
            try
            {
                return await RunAsync(request, clientDir, progress, ct).ConfigureAwait(false);
            }
            finally
            {
                // In a finally block so cache entries gathered before a failure or cancellation
                // are still persisted.
                TrySaveCache();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateResult> RunAsync(
        UpdateRequest request,
        string clientDir,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        // Manifest.
        GameManifest manifest;
        // A supplied manifest skips fetching and the FetchingManifest progress phase.
        if (request.Manifest is not null)
        {
            manifest = request.Manifest;
        }
        else
        {
            Report(progress, new UpdateProgress { Phase = UpdatePhase.FetchingManifest });
            try
            {
                manifest = await _manifests.GetManifestAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation requested through ct is rethrown; an
                // OperationCanceledException from another source falls through to the generic
                // handler and becomes a Failed result.
                throw;
            }
            catch (UpdaterException ex)
            {
                // UpdaterException messages are shown as-is; other exceptions get a descriptive
                // prefix.
                return Fail(progress, ex.Message, ex);
            }
            catch (Exception ex)
            {
                return Fail(progress, "Не удалось получить манифест: " + ex.Message, ex);
            }
        }

        // Проверка файлов клиента.
        Report(progress, new UpdateProgress { Phase = UpdatePhase.Verifying });
        VerificationReport report;
        try
        {
            // Created only when there is a subscriber; each verification pass gets its own speed
            // meter.
            var verifyProgress = progress is null ? null : new VerifyProgressMapper(progress, _time);
            report = await _verifier.VerifyAsync(
                manifest, clientDir, request.Mode, request.Scope, verifyProgress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (UpdaterException ex)
        {
            return Fail(progress, ex.Message, ex, manifest);
        }
        catch (Exception ex)
        {
            return Fail(progress, "Не удалось проверить файлы клиента: " + ex.Message, ex, manifest);
        }

        // A null Scope means the whole client was checked. Only such runs clear
        // interrupted-download records or discard partial files, and only unscoped Full runs stamp
        // LastFullCheckUtc.
        var unscoped = request.Scope is null;
        var unscopedFull = unscoped && request.Mode == VerifyMode.Full;

        var mismatchCount = report.Mismatches.Count;

        // State is read after verification, inside the gate, so it reflects what the previous run
        // saved.
        var state = new StateSession(_stateStore);

        // Всё совпадает.
        if (report.IsClean)
        {
            // One timestamp is shared by the verification record and LastFullCheckUtc so they
            // match exactly.
            var now = UtcNow();
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, true, 0, now);
            if (unscopedFull)
            {
                state.Value.LastFullCheckUtc = now;
            }
            // A clean unscoped check leaves nothing to resume in this folder, so its pending
            // record is dropped; a record for another folder is kept.
            if (unscoped && BelongsTo(state.Value.InterruptedDownload, clientDir))
            {
                state.Value.InterruptedDownload = null;
            }
            state.Save();
            if (unscoped)
            {
                // Runs after the state save; a discard error is swallowed by the helper.
                DiscardPendingDownloads(clientDir);
            }
            ReportCompleted(progress, report);
            return new UpdateResult
            {
                Outcome = UpdateOutcome.UpToDate,
                Manifest = manifest,
                Verification = report,
            };
        }

        // Докачка не запрошена: только проверка.
        if (!request.DownloadMismatches)
        {
            // Verify-only run: mismatches are recorded as an unsuccessful verification, but the
            // outcome is NeedsUpdate, not Failed.
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, false, mismatchCount, UtcNow());
            state.Save();
            ReportCompleted(progress, report);
            return new UpdateResult
            {
                Outcome = UpdateOutcome.NeedsUpdate,
                Manifest = manifest,
                Verification = report,
            };
        }

        // Пока игра запущена, файлы не трогаем.
        if (IsGameRunning(clientDir))
        {
            // Checked after verification but before any file is written; the mismatch record is
            // still saved, and the result fails with GameRunningException.
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, false, mismatchCount, UtcNow());
            state.Save();
            var running = new GameRunningException();
            return Fail(progress, running.Message, running, manifest, report);
        }

        // The patch list is exactly the mismatched files from the report.
        var files = report.Mismatches.Select(m => m.File).ToList();

        // Частичная докачка той же версии в той же папке сохраняет прежнюю запись о недокачке.
        var keepExistingRecord = !unscoped && IsSameDownload(state.Value.InterruptedDownload, clientDir, manifest.Version);
        // True only for a scoped run on the same folder and the same manifest version (ordinal
        // comparison). In that case the existing record, which may describe a larger earlier
        // download, keeps its counts and only its timestamp moves; otherwise a new record
        // describes exactly these files.
        if (keepExistingRecord)
        {
            state.Value.InterruptedDownload!.UpdatedAtUtc = UtcNow();
        }
        else
        {
            state.Value.InterruptedDownload = CreatePending(clientDir, manifest, files, UtcNow());
        }
        // Saved before patching so a run killed mid-download still leaves a record to resume.
        state.Save();

        PatchResult patch;
        try
        {
            // Wraps the subscriber so a throwing progress handler cannot abort the patcher.
            var patchProgress = progress is null ? null : new GuardedProgress(progress);
            patch = await _patcher.PatchAsync(manifest, files, clientDir, patchProgress, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Отмена — не ошибка: запись о недокачке остаётся, следующее обновление её продолжит.
            var pending = state.Value.InterruptedDownload;
            // The record may be null only if the state was replaced; normally it is the one
            // written before patching.
            if (pending is not null)
            {
                pending.UpdatedAtUtc = UtcNow();
            }
            state.Save();
            throw;
        }
        catch (UpdaterException ex)
        {
            // Patch errors keep the pending record written before patching and record the
            // verification as unsuccessful.
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, false, mismatchCount, UtcNow());
            state.Save();
            return Fail(progress, ex.Message, ex, manifest, report);
        }
        catch (Exception ex)
        {
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, false, mismatchCount, UtcNow());
            state.Save();
            return Fail(progress, "Не удалось обновить клиент: " + ex.Message, ex, manifest, report);
        }

        var finished = UtcNow();
        // Patching finished but some files failed. Unless an existing record was kept, the pending
        // record shrinks to the failed files only, e.g. 10 mismatches with 3 failures give
        // FilesPending 3 and the sum of those three sizes.
        if (!patch.IsSuccess)
        {
            state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, false, mismatchCount, finished);
            if (!keepExistingRecord)
            {
                state.Value.InterruptedDownload = CreatePending(
                    clientDir, manifest, patch.Failed.Select(f => f.File).ToList(), finished);
            }
            state.Save();
            // The message gives the failed-file count plus the first failure's error text.
            var message = $"Не удалось обновить {patch.Failed.Count} файл(ов). {patch.Failed[0].Error}";
            return Fail(progress, message, null, manifest, report, patch.Failed);
        }

        // Success keeps the original mismatch count, so the record shows how many files were
        // repaired.
        state.Value.LastVerification = CreateRecord(clientDir, manifest, request.Mode, true, mismatchCount, finished);
        if (!keepExistingRecord)
        {
            // A kept record from an earlier, larger download survives a successful scoped patch.
            state.Value.InterruptedDownload = null;
        }
        if (unscopedFull)
        {
            state.Value.LastFullCheckUtc = finished;
        }
        state.Save();
        if (unscoped)
        {
            DiscardPendingDownloads(clientDir);
        }

        // Negative sizes count as zero, e.g. sizes 100, -1 and 50 total 150 bytes.
        var totalBytes = files.Sum(f => Math.Max(0L, f.Size));
        Report(progress, new UpdateProgress
        {
            Phase = UpdatePhase.Completed,
            Percent = 100,
            BytesDone = totalBytes,
            BytesTotal = totalBytes,
            FilesDone = files.Count,
            FilesTotal = files.Count,
        });
        return new UpdateResult
        {
            Outcome = UpdateOutcome.Updated,
            Manifest = manifest,
            Verification = report,
        };
    }

    // ---- helpers ------------------------------------------------------------

    /// <remarks>
    /// Путь канонизируем синтаксически: «C:\Games\ZallaRex» и «C:/Games/ZallaRex/» должны давать
    /// один ключ, как и для <see cref="FileStream"/>. Симлинки и junction не разворачиваются.
    /// </remarks>
    private static string NormalizeClientDirectory(string clientDirectory)
    {
        if (string.IsNullOrWhiteSpace(clientDirectory))
        {
            throw new ArgumentException("Не задана папка клиента.", nameof(clientDirectory));
        }

        try
        {
            // GetFullPath resolves relative paths against the current directory and normalizes
            // separators; TrimEndingDirectorySeparator drops a trailing separator except on a root
            // path.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDirectory));
        }
        catch (Exception ex)
            when (ex is NotSupportedException or PathTooLongException
                or System.Security.SecurityException)
        {
            // Only these three exception types are rewrapped; other exceptions from GetFullPath
            // propagate unchanged.
            throw new ArgumentException(
                $"Некорректная папка клиента: «{clientDirectory}».", nameof(clientDirectory), ex);
        }
    }

    /// <summary>
    /// Converts the provider's offset time to a UTC DateTime for the state records.
    /// </summary>
    private DateTime UtcNow() => _time.GetUtcNow().UtcDateTime;

    /// <summary>Детектор игры: любая ошибка списка процессов читается как «не идёт».</summary>
    private bool IsGameRunning(string clientDir)
    {
        if (_gameDetector is null)
        {
            return false;
        }

        try
        {
            // Any exception from the detector counts as "not running", so downloads go ahead.
            return _gameDetector.IsGameRunning(clientDir);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Удаляет недокачанные части файлов; ошибки не прерывают обновление.</summary>
    private void DiscardPendingDownloads(string clientDir)
    {
        try
        {
            // Called only after a clean or fully patched unscoped run.
            _patcher.DiscardPendingDownloads(clientDir);
        }
        catch (Exception)
        {
            // Не критично для результата обновления.
        }
    }

    /// <remarks>Любая ошибка чтения читается как «кэша нет»: файлы проверят заново.</remarks>
    private void TryLoadCache()
    {
        try
        {
            _cache.Load();
        }
        catch (Exception)
        {
            // Работаем без кэша.
        }
    }

    private void TrySaveCache()
    {
        try
        {
            _cache.Save();
        }
        catch (Exception)
        {
            // Несохранённый кэш не меняет результат обновления.
        }
    }

    /// <summary>
    /// Builds a fresh verification snapshot; callers replace LastVerification with it rather than
    /// mutating the old one.
    /// </summary>
    private static VerificationRecord CreateRecord(
        string clientDir, GameManifest manifest, VerifyMode mode, bool success, int mismatchCount, DateTime now)
    {
        return new VerificationRecord
        {
            ClientDirectory = clientDir,
            ManifestVersion = manifest.Version,
            Mode = mode,
            Success = success,
            MismatchCount = mismatchCount,
            CompletedAtUtc = now,
        };
    }

    /// <summary>
    /// BytesPending clamps negative sizes to zero, matching the completed-progress total.
    /// </summary>
    private static InterruptedDownloadRecord CreatePending(
        string clientDir, GameManifest manifest, IReadOnlyList<ManifestFile> files, DateTime now)
    {
        return new InterruptedDownloadRecord
        {
            ClientDirectory = clientDir,
            ManifestVersion = manifest.Version,
            FilesPending = files.Count,
            BytesPending = files.Sum(f => Math.Max(0L, f.Size)),
            UpdatedAtUtc = now,
        };
    }

    /// <summary>
    /// Folder equality goes through SameDirectory rather than a plain string comparison.
    /// </summary>
    private static bool BelongsTo(InterruptedDownloadRecord? record, string clientDir) =>
        record is not null && SameDirectory(record.ClientDirectory, clientDir);

    /// <summary>
    /// Requires the same folder and a case-sensitive ordinal match on the manifest version.
    /// </summary>
    private static bool IsSameDownload(InterruptedDownloadRecord? record, string clientDir, string version) =>
        BelongsTo(record, clientDir) && string.Equals(record!.ManifestVersion, version, StringComparison.Ordinal);

    /// <summary>
    /// Used when nothing was downloaded: file counts come from the report, and byte fields stay
    /// unset.
    /// </summary>
    private static void ReportCompleted(IProgress<UpdateProgress>? progress, VerificationReport report)
    {
        Report(progress, new UpdateProgress
        {
            Phase = UpdatePhase.Completed,
            Percent = 100,
            FilesDone = report.FilesChecked,
            FilesTotal = report.FilesChecked,
        });
    }

    /// <summary>
    /// Always reports the Failed phase first; FailedFiles is never null in the result.
    /// </summary>
    private static UpdateResult Fail(
        IProgress<UpdateProgress>? progress,
        string message,
        Exception? error,
        GameManifest? manifest = null,
        VerificationReport? report = null,
        IReadOnlyList<FailedFile>? failedFiles = null)
    {
        Report(progress, new UpdateProgress { Phase = UpdatePhase.Failed });
        return new UpdateResult
        {
            Outcome = UpdateOutcome.Failed,
            Manifest = manifest,
            Verification = report,
            FailedFiles = failedFiles ?? Array.Empty<FailedFile>(),
            ErrorMessage = message,
            Error = error,
        };
    }

    /// <summary>
    /// Shared by every reporting path, so a subscriber exception never escapes a progress call.
    /// </summary>
    private static void Report(IProgress<UpdateProgress>? progress, UpdateProgress value)
    {
        if (progress is null)
        {
            return;
        }

        try
        {
            progress.Report(value);
        }
        catch (Exception)
        {
            // Сбой подписчика прогресса не прерывает обновление.
        }
    }

    /// <summary>
    /// Состояние обновления: загружается при создании, сохранение глотает ошибки.
    /// Если загрузить состояние не удалось, файл не перезаписывается.
    /// </summary>
    private sealed class StateSession
    {
        private readonly IJsonFileStore<UpdaterState> _store;
        /// <summary>
        /// False when Load threw; Save then does nothing, so an unreadable file is not overwritten
        /// with defaults. A null result from Load counts as loaded.
        /// </summary>
        private readonly bool _loaded;

        public StateSession(IJsonFileStore<UpdaterState> store)
        {
            _store = store;
            try
            {
                Value = store.Load() ?? new UpdaterState();
                _loaded = true;
            }
            catch (Exception)
            {
                Value = new UpdaterState();
            }
        }

        /// <summary>
        /// RunAsync mutates this single instance in place, and each Save writes it back whole.
        /// </summary>
        public UpdaterState Value { get; }

        public void Save()
        {
            if (!_loaded)
            {
                return;
            }

            try
            {
                _store.Save(Value);
            }
            catch (Exception)
            {
                // Несохранённое состояние не прерывает обновление.
            }
        }
    }

    /// <summary>Сбой подписчика прогресса не прерывает обновление.</summary>
    private sealed class GuardedProgress : IProgress<UpdateProgress>
    {
        private readonly IProgress<UpdateProgress> _target;

        public GuardedProgress(IProgress<UpdateProgress> target) => _target = target;

        /// <summary>
        /// Delegates to the static Report, so each failing call is swallowed on its own.
        /// </summary>
        public void Report(UpdateProgress value) => GameUpdater.Report(_target, value);
    }

    /// <summary>Переводит индикатор верификатора в индикатор лаунчера (скорость — по байтам).</summary>
    private sealed class VerifyProgressMapper : IProgress<VerifyProgress>
    {
        private readonly IProgress<UpdateProgress> _target;
        private readonly SpeedMeter _speed;

        public VerifyProgressMapper(IProgress<UpdateProgress> target, TimeProvider time)
        {
            _target = target;
            // A separate meter per mapper, so verification speed does not mix with download speed.
            _speed = new SpeedMeter(time);
        }

        public void Report(VerifyProgress value)
        {
            // Null reports are dropped rather than forwarded.
            if (value is null)
            {
                return;
            }

            // Speed is measured from bytes checked, i.e. verification throughput, not network
            // traffic.
            _speed.Push(value.BytesChecked);
            var speed = _speed.BytesPerSecond;

            // Percent and ETA reuse the download tracker's formulas: 1000 bytes left at 250 B/s
            // gives 4 seconds, and a speed of 1 B/s or less gives no ETA.
            GameUpdater.Report(_target, new UpdateProgress
            {
                Phase = UpdatePhase.Verifying,
                Percent = Patching.PatchProgressTracker.ComputePercent(
                    value.BytesChecked, value.BytesTotal, value.FilesChecked, value.FilesTotal),
                BytesDone = value.BytesChecked,
                BytesTotal = value.BytesTotal,
                FilesDone = value.FilesChecked,
                FilesTotal = value.FilesTotal,
                BytesPerSecond = speed,
                Eta = Patching.PatchProgressTracker.EstimateEta(value.BytesTotal - value.BytesChecked, speed),
                CurrentFile = value.CurrentFile ?? string.Empty,
            });
        }
    }
}
