using System.Collections.Concurrent;
using System.Threading.Channels;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Internal;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Patching;

/// <summary>
/// Обновляет клиент: сравнивает файлы, скачивает отсутствующие с резервированием,
/// устанавливает их с атомарной заменой.
/// </summary>
/// <remarks>
/// <para>
/// Файлы обрабатываются пулом из <see cref="UpdaterOptions.MaxParallelDownloads"/> задач. Каждый файл
/// скачивается в собственный временный файл, проверяется и затем атомарно заменяет файл клиента —
/// поэтому отказ одного файла не затрагивает остальные и не портит клиент.
/// </para>
/// <para>
/// Каждой передаче предшествует оценка свободного места: обновление останавливается до перезаписи
/// каких-либо файлов, если места на томе клиента не хватает.
/// </para>
/// <para>
/// Ошибка одного файла не останавливает обновление остальных. Обновление останавливается,
/// если подряд слишком много файлов оказались недостижимы по сети.
/// </para>
/// <para>
/// Отмена обрывает передачу текущего файла и завершается
/// <see cref="OperationCanceledException"/> без фиксации отчёта о завершении.
/// </para>
/// </remarks>
public sealed class ClientPatcher : IClientPatcher
{
    /// <summary>
    /// Нижняя граница числа подряд недостижимых файлов, после которой обновление останавливается.
    /// </summary>
    internal const int MinUnreachableFilesToStop = 8;

    private const string SystemPrefix = "system/";

    private readonly IFileUrlResolver _resolver;
    private readonly IResumableDownloader _downloader;
    private readonly IPackageInstaller _installer;
    private readonly IFileHasherProvider _hashers;
    private readonly IVerificationCache _cache;
    private readonly UpdaterOptions _options;
    private readonly IDiskSpaceProbe? _diskSpace;
    private readonly TimeProvider _time;
    private readonly IMirrorProvider? _mirrors;

    public ClientPatcher(
        IFileUrlResolver resolver,
        IResumableDownloader downloader,
        IPackageInstaller installer,
        IFileHasherProvider hashers,
        IVerificationCache cache,
        UpdaterOptions options,
        IDiskSpaceProbe? diskSpace = null,
        TimeProvider? timeProvider = null,
        IMirrorProvider? mirrors = null)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        ArgumentNullException.ThrowIfNull(downloader);
        ArgumentNullException.ThrowIfNull(installer);
        ArgumentNullException.ThrowIfNull(hashers);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(options);

        _resolver = resolver;
        _downloader = downloader;
        _installer = installer;
        _hashers = hashers;
        _cache = cache;
        _options = options;
        _diskSpace = diskSpace;
        _time = timeProvider ?? TimeProvider.System;
        _mirrors = mirrors;
    }

    /// <summary>
    /// Периодичность доставки отчётов.
    /// </summary>
    internal static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <inheritdoc />
    public async Task<PatchResult> PatchAsync(
        GameManifest manifest,
        IReadOnlyList<ManifestFile> files,
        string clientDirectory,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);

        // Полный путь нужен, чтобы корень не зависел от текущего каталога и
        // одинаково склеивался с дочерними путями на любой платформе.
        string clientDir = Path.GetFullPath(clientDirectory);

        // Throws on a null element; of entries with the same LocalPath, ignoring case, only the
        // first is kept.
        List<ManifestFile> batch = Deduplicate(files);
        var tempDir = PartFileNaming.GetTempDirectory(clientDir, _options);

        BatchContext? batchContext = null;

        // With an empty batch no directory is created, no progress is reported and both result
        // lists are empty.
        if (batch.Count > 0)
        {
            Directory.CreateDirectory(clientDir);
            // Must run before CreateTempDirectory: it removes the temp directory when it is empty.
            RemoveStaleParts(tempDir, manifest);
            CreateTempDirectory(tempDir);

            var tracker = new PatchProgressTracker(batch);
            IFileHasher hasher = _hashers.Get(manifest.HashAlgorithm);
            // The bulk lane always has at least one worker; the small lane may have none, and
            // SplitBySize then leaves it empty.
            int bulkWorkers = Math.Max(1, _options.MaxParallelDownloads);
            int smallWorkers = Math.Max(0, _options.MaxParallelSmallDownloads);
            var (smallFiles, bulkFiles) = SplitBySize(OrderForDownload(batch), _options);
            var smallQueue = CreateQueue(smallFiles, smallWorkers);
            var bulkQueue = CreateQueue(bulkFiles, bulkWorkers);
            // Runs before any worker starts, so a shortage throws InsufficientDiskSpaceException
            // before any client file is replaced and before progress is reported.
            EnsureDiskSpace(clientDir, batch,
                new (IReadOnlyList<ManifestFile> Lane, int Workers)[] { (bulkFiles, bulkWorkers), (smallFiles, smallWorkers) });

            // Linked source: the batch can stop its own workers without touching the caller's ct,
            // and ct.IsCancellationRequested later tells a caller cancellation from an internal
            // stop.
            using var workCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            int limit = GetUnreachableLimit(bulkWorkers + smallWorkers);
            var context = new BatchContext(
                manifest, clientDir, tempDir, hasher, tracker, workCts, limit);
            batchContext = context;

            Task reporter = RunReporterAsync(tracker, progress, workCts.Token);

            int totalWorkers = bulkWorkers + smallWorkers;
            var workers = new Task[totalWorkers];
            for (int i = 0; i < totalWorkers; i++)
            {
                ChannelReader<ManifestFile> reader = i < bulkWorkers ? bulkQueue.Reader : smallQueue.Reader;
                // reader is declared inside the loop, so each closure keeps its own queue: the
                // first bulkWorkers workers read the bulk queue, the rest the small one.
                workers[i] = Task.Run(() => RunWorkerAsync(reader, context, workCts));
            }

            Exception? failure = null;
            try
            {
                await Task.WhenAll(workers).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // Задачи воркеров завершены (или бросили исключение, учтённое выше), и
            // отчёты больше не создаются.
            await workCts.CancelAsync().ConfigureAwait(false);
            // The reporter swallows its own cancellation; this catch only covers a cancellation
            // escaping it.
            try
            {
                await reporter.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }

            // Отмена важнее уже полученного исключения: вызывающий код ожидает
            // OperationCanceledException, а не произвольный сбой другого файла.
            if (failure is OperationCanceledException && ct.IsCancellationRequested)
            {
                throw failure;
            }

            // Checked before the generic failure: when the unreachable limit is hit,
            // RegisterUnreachable cancels workCts, so the workers end with
            // OperationCanceledException while the caller's ct is untouched; here that becomes the
            // sources error carrying the recorded cause.
            if (context.SourcesUnavailable)
            {
                throw new AggregateException(
                    "Недостаточно источников обновления файлов.",
                    context.UnavailableError!);
            }

            if (failure is not null)
            {
                // Ошибки конкретных файлов уже собраны в Failed, интерес представляет
                // только сбой, оборвавший остальных.
                throw new AggregateException(
                    "Ошибка обновления файлов.",
                    workers.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions));
            }

            // Последний отчёт: без него дельта, накопленная после последнего тика,
            // не дошла бы до потребителя.
            Report(progress, tracker.Snapshot());
        }

        return new PatchResult(
            batchContext?.Installed.ToList() ?? new List<ManifestFile>(),
            batchContext?.Failed.ToList() ?? new List<FailedFile>());
    }

    /// <inheritdoc />
    public void DiscardPendingDownloads(string clientDirectory)
    {
        if (string.IsNullOrWhiteSpace(clientDirectory))
        {
            throw new ArgumentException("Не задана папка клиента.", nameof(clientDirectory));
        }

        string tempDir;
        try
        {
            // GetTempDirectory may reject the options or the path; then nothing is deleted.
            tempDir = PartFileNaming.GetTempDirectory(Path.GetFullPath(clientDirectory), _options);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or UpdaterConfigurationException)
        {
            // Без корректного пути служебной папки очищать нечего.
            return;
        }

        TryDeleteDirectory(tempDir);
    }

    /// <summary>
    /// Порог подряд недостижимых файлов: вдвое больше числа воркеров,
    /// но не меньше <see cref="MinUnreachableFilesToStop"/>.
    /// </summary>
    internal static int GetUnreachableLimit(int workerCount)
        => Math.Max(MinUnreachableFilesToStop, Math.Max(1, workerCount) * 2);

    /// <summary>
    /// Упорядочивает загрузку: сначала файлы <c>system/</c>, затем остальные,
    /// внутри каждой группы — по возрастанию размера.
    /// </summary>
    internal static List<ManifestFile> OrderForDownload(IEnumerable<ManifestFile> files)
        => files
            .OrderBy(f => IsSystemFile(f) ? 0 : 1)
            .ThenBy(f => f.Size)
            .ToList();

    /// <summary>
    /// Делит пакет на две очереди: файлы меньше порога обрабатываются
    /// отдельным пулом, остальные — основным.
    /// </summary>
    internal static (List<ManifestFile> Small, List<ManifestFile> Bulk) SplitBySize(
        IReadOnlyList<ManifestFile> batch,
        UpdaterOptions options)
    {
        if (options.MaxParallelSmallDownloads <= 0 || options.SmallFileThresholdBytes <= 0)
        {
            // Разделение выключено: порядок входа сохраняется, чтобы поведение
            // не менялось молча для вызывающего кода, который не задавал параметры.
            return ([], [.. batch]);
        }

        var small = new List<ManifestFile>();
        var bulk = new List<ManifestFile>();
        foreach (var file in batch)
        {
            (file.Size < options.SmallFileThresholdBytes ? small : bulk).Add(file);
        }

        return (small, bulk);
    }

    /// <summary>
    /// Оценивает место, нужное для обновления: недостающий объём файлов клиента
    /// плюс временные файлы всех одновременно работающих воркеров каждой полосы.
    /// </summary>
    internal static long ComputeRequiredSpace(
        string clientDir, IReadOnlyList<ManifestFile> batch, int workerCount)
        => ComputeRequiredSpace(clientDir, batch,
            new (IReadOnlyList<ManifestFile> Lane, int Workers)[] { (batch, workerCount) });

    internal static long ComputeRequiredSpace(
        string clientDir,
        IReadOnlyList<ManifestFile> batch,
        IReadOnlyList<(IReadOnlyList<ManifestFile> Lane, int Workers)> lanes)
    {
        long missing = 0;
        foreach (var file in batch)
        {
            // Only the part a file still lacks counts, and negative sizes count as zero. For
            // example, 100 MB expected with 40 MB on disk adds 60 MB; a longer existing file adds
            // 0.
            missing = SaturatingAdd(missing, Math.Max(0, Math.Max(0, file.Size) - GetExistingSize(clientDir, file)));
        }

        long required = missing;
        foreach (var lane in lanes)
        {
            if (lane.Lane.Count == 0 || lane.Workers <= 0)
            {
                continue;
            }

            // Each worker may hold a temp file as large as the largest in its lane. For example, a
            // lane whose largest file is 500 MB with 4 workers reserves 2000 MB.
            long largest = lane.Lane.Max(f => Math.Max(0, f.Size));
            // Division instead of multiplication keeps the product from overflowing; Workers is
            // positive here, and an overflow becomes long.MaxValue.
            long perWorker = largest > long.MaxValue / lane.Workers
                ? long.MaxValue
                : largest * lane.Workers;

            required = SaturatingAdd(required, perWorker);
        }

        return required;
    }

    private static Channel<ManifestFile> CreateQueue(IReadOnlyList<ManifestFile> files, int workers)
    {
        // All writes happen here before return, so one writer; unbounded, so TryWrite cannot fail
        // before Complete.
        var queue = Channel.CreateUnbounded<ManifestFile>(new UnboundedChannelOptions
        {
            SingleReader = workers == 1,
            SingleWriter = true,
        });

        foreach (var file in files)
        {
            queue.Writer.TryWrite(file);
        }

        // Completing the queue lets WaitToReadAsync return false once it drains, ending the
        // worker.
        queue.Writer.Complete();
        return queue;
    }

    /// <summary>
    /// Both separators are accepted, since manifest paths may use either.
    /// </summary>
    private static bool IsSystemFile(ManifestFile file)
        => file.LocalPath.StartsWith(SystemPrefix, StringComparison.OrdinalIgnoreCase)
           || file.LocalPath.StartsWith("system\\", StringComparison.OrdinalIgnoreCase);

    private async Task RunWorkerAsync(
        ChannelReader<ManifestFile> reader,
        BatchContext context,
        CancellationTokenSource workCts)
    {
        var ct = workCts.Token;
        try
        {
            while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                // The stop flag is checked before each file, so workers stop taking new files once
                // the batch is stopped.
                while (!context.StopRequested && reader.TryRead(out var file))
                {
                    ct.ThrowIfCancellationRequested();
                    await ProcessFileAsync(file, context, ct).ConfigureAwait(false);
                }

                if (context.StopRequested)
                {
                    return;
                }
            }
        }
        catch
        {
            // Другие воркеры оборвутся с OperationCanceledException вместо того, чтобы
            // дорабатывать весь пакет впустую.
            try
            {
                workCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Патчер уже завершается по другой причине.
            }

            throw;
        }
    }

    /// <summary>
    /// Доводит один файл до состояния, в котором он либо установлен и проверен, либо
    /// явно отмечен ошибкой.
    /// </summary>
    private async Task ProcessFileAsync(
        ManifestFile file,
        BatchContext context,
        CancellationToken ct)
    {
        // For Zip the transfer carries the package, so its length is checked against the packed
        // size.
        long? expectedLength = _options.PackageFormat == PackageFormat.Zip
            ? file.PackedSize
            : file.Size;

        var observer = new BatchObserver(context.Tracker.StartFile(file, expectedLength), context);

        var hasher = context.Hasher;
        try
        {
            IReadOnlyList<FileSource> sources = await _resolver.ResolveAsync(
                    file, context.Manifest, ct)
                .ConfigureAwait(false);

            if (sources.Count == 0)
            {
                MarkFailed(context, file, $"Нет источников для скачивания «{file.LocalPath}».");
                return;
            }

            string partPath = PartFileNaming.GetPartPath(context.TempDirectory, file);
            // At least one attempt, and never fewer than the number of sources, so demotion can
            // bring each source to the front once. For example, MaxIntegrityRetries 2 and 3
            // sources give 3 attempts.
            int maxAttempts = Math.Max(
                Math.Max(1, _options.MaxIntegrityRetries),
                sources.Count);

            // Only IntegrityException leads to another attempt; any other exception leaves the
            // loop and fails the file through the outer catch.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Stays null when the downloader itself throws IntegrityException; then no source
                // is demoted.
                DownloadOutcome? outcome = null;
                InstalledFile installed;
                try
                {
                    outcome = await _downloader.DownloadAsync(
                            sources, partPath, expectedLength, observer, ct)
                        .ConfigureAwait(false);

                    installed = await _installer.InstallAsync(
                            file, partPath, context.ClientDirectory, hasher, ct)
                        .ConfigureAwait(false);
                }
                catch (IntegrityException ex)
                {
                    // Временный файл заведомо некорректен: докачивать его с достигнутого смещения означало бы закрепить
                    // ошибку. Следующая попытка начинает с нуля.
                    TryDeleteFile(partPath);
                    // Progress for this file is rolled back to match the deleted temp file.
                    context.Tracker.ResetFile(file);

                    // Источник, отдавший некорректный файл, переносится в конец списка.
                    if (outcome is { ServedBySource: true } served)
                    {
                        // The reordered list is used from the next attempt, which then starts with
                        // a different source.
                        sources = DemoteSource(sources, served.Source);
                    }

                    if (attempt >= maxAttempts)
                    {
                        MarkFailed(context, file, ex.Message);
                        break;
                    }

                    continue;
                }

                // Файл записан и принят: цепочка недостижимости прервана.
                context.ResetUnreachable();

                // Hash is saved from the installed file's data before the temp file goes away.
                RememberHash(installed, hasher);
                TryDeleteFile(partPath);
                context.Tracker.CompleteFile(file);
                context.Installed.Enqueue(file);
                break;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            MarkFailed(context, file, DescribeError(file, ex));

            // Недостижимым считается только файл, по которому не пришло ни байта,
            // а все источники отказали по временной сетевой причине.
            if (ex is DownloadFailedException { } failure
                && !observer.ReceivedBytes
                && IsNetworkUnreachable(failure))
            {
                context.RegisterUnreachable(failure);
            }
        }
    }

    /// <summary>
    /// Решает, отказали ли все источники временными сетевыми ошибками.
    /// </summary>
    internal static bool IsNetworkUnreachable(DownloadFailedException error)
        => error.Attempts.Count > 0
           && error.Attempts.All(a => a is RemoteFileException { IsTransient: true });

    /// <summary>
    /// Сообщает об отказе зеркала и переносит отказавший источник в конец списка.
    /// </summary>
    private IReadOnlyList<FileSource> DemoteSource(IReadOnlyList<FileSource> sources, FileSource bad)
    {
        if (bad.Mirror is { } mirror)
        {
            _mirrors?.ReportFailure(mirror);
        }

        int index = -1;
        for (int i = 0; i < sources.Count; i++)
        {
            // Sources are matched by Uri; only the first match moves.
            if (sources[i].Uri == bad.Uri)
            {
                index = i;
                break;
            }
        }

        if (index < 0 || index == sources.Count - 1)
        {
            // Источника нет в списке, либо он и так последний: нечего переносить.
            return sources;
        }

        // A new list is built; the input list is left unchanged.
        var reordered = new List<FileSource>(sources.Count);
        for (int i = 0; i < sources.Count; i++)
        {
            if (i != index)
            {
                reordered.Add(sources[i]);
            }
        }

        reordered.Add(sources[index]);
        return reordered;
    }

    private static void MarkFailed(BatchContext context, ManifestFile file, string error)
    {
        context.Tracker.FailFile(file);
        context.Failed.Enqueue(new FailedFile(file, error));
    }

    private static string DescribeError(ManifestFile file, Exception ex) => ex switch
    {
        // Причина уже сформулирована внутри.
        UpdaterException => ex.Message,
        OperationCanceledException => $"Не удалось обновить «{file.LocalPath}»: истекло время ожидания.",
        _ => $"Не удалось обновить «{file.LocalPath}»: {ex.Message}",
    };

    /// <summary>
    /// Запоминает хэш установленного файла. Сбой кэша лишь замедляет следующие проверки.
    /// </summary>
    private void RememberHash(InstalledFile installed, IFileHasher hasher)
    {
        try
        {
            _cache.SetHash(
                installed.FullPath,
                installed.Size,
                installed.LastWriteTimeUtc,
                hasher.Algorithm,
                installed.Hash);
        }
        catch (Exception)
        {
        }
    }

    private async Task RunReporterAsync(
        PatchProgressTracker tracker, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        // TimeProvider lets tests drive the timer; the first report comes after one interval, not
        // at once.
        using var timer = new PeriodicTimer(ReportInterval, _time);

        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                Report(progress, tracker.Snapshot());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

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
            // Сбой потребителя отчётов не обрывает обновление.
        }
    }

    private void EnsureDiskSpace(
        string clientDir,
        IReadOnlyList<ManifestFile> batch,
        IReadOnlyList<(IReadOnlyList<ManifestFile> Lane, int Workers)> lanes)
    {
        if (_diskSpace is null)
        {
            // Зонд не предоставлен: проверка отключена.
            return;
        }

        long? available;
        try
        {
            available = _diskSpace.GetAvailableFreeSpace(clientDir);
        }
        catch (Exception)
        {
            // Сбой зонда не останавливает обновление.
            return;
        }

        // Unknown free space skips the check.
        if (available is null)
        {
            return;
        }

        long required = ComputeRequiredSpace(clientDir, batch, lanes);

        // Equal space passes.
        if (available.Value < required)
        {
            throw new InsufficientDiskSpaceException(required, available.Value);
        }
    }

    private static long GetExistingSize(string clientDir, ManifestFile file)
    {
        try
        {
            // A path that cannot be resolved under the root counts as absent, so its full size is
            // required.
            var info = new FileInfo(ClientPaths.ResolveUnderRoot(clientDir, file.LocalPath));
            return info.Exists ? info.Length : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException
                                          or UnsafePathException)
        {
            return 0;
        }
    }

    private static long SaturatingAdd(long a, long b)
        => a > long.MaxValue - b ? long.MaxValue : a + b;

    private static void CreateTempDirectory(string tempDir)
    {
        DirectoryInfo info;
        try
        {
            info = Directory.CreateDirectory(tempDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            throw new UpdaterException(
                $"Не удалось создать служебную папку загрузки «{tempDir}»: {ex.Message}", ex);
        }

        // The hidden attribute applies only on Windows.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Скрывается только сама папка; отказ не критичен.
        try
        {
            if ((info.Attributes & FileAttributes.Hidden) == 0)
            {
                info.Attributes |= FileAttributes.Hidden;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Оставшийся .part перезапишется или будет удалён при следующем запуске.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            // Only an empty directory is removed, so valid temp files are never lost here.
            if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Удаляет временные файлы, не соответствующие ни одному файлу манифеста.
    /// </summary>
    private static void RemoveStaleParts(string tempDir, GameManifest manifest)
    {
        try
        {
            if (!Directory.Exists(tempDir))
            {
                return;
            }

            // Listed up front so files are not deleted while the directory is being enumerated.
            var parts = Directory.EnumerateFiles(tempDir, "*" + PartFileNaming.PartExtension).ToList();
            if (parts.Count > 0)
            {
                // Part file names are compared ignoring case, like local paths in Deduplicate.
                var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in manifest.Files)
                {
                    allowed.Add(PartFileNaming.GetPartFileName(file));
                }

                foreach (var path in parts)
                {
                    if (!allowed.Contains(Path.GetFileName(path)))
                    {
                        TryDeleteFile(path);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // Без этого пустая служебная папка оставалась бы в клиенте.
        TryDeleteEmptyDirectory(tempDir);
    }

    private static List<ManifestFile> Deduplicate(IReadOnlyList<ManifestFile> files)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ManifestFile>(files.Count);

        foreach (var file in files)
        {
            if (file is null)
            {
                throw new ArgumentException("Список файлов для загрузки содержит пустой элемент.", nameof(files));
            }

            if (seen.Add(file.LocalPath))
            {
                result.Add(file);
            }
        }

        return result;
    }

    /// <summary>
    /// Общее состояние пакета для всех воркеров.
    /// </summary>
    private sealed class BatchContext
    {
        private readonly CancellationTokenSource _workCts;
        private readonly int _unreachableLimit;
        private int _consecutiveUnreachable;
        private int _sourcesUnavailable;

        public BatchContext(
            GameManifest manifest,
            string clientDirectory,
            string tempDirectory,
            IFileHasher hasher,
            PatchProgressTracker tracker,
            CancellationTokenSource workCts,
            int unreachableLimit)
        {
            Manifest = manifest;
            ClientDirectory = clientDirectory;
            TempDirectory = tempDirectory;
            Hasher = hasher;
            Tracker = tracker;
            _workCts = workCts;
            // A limit of at least one keeps StopRequested from being true before any failure.
            _unreachableLimit = Math.Max(1, unreachableLimit);
        }

        public GameManifest Manifest { get; }

        public string ClientDirectory { get; }

        public string TempDirectory { get; }

        public IFileHasher Hasher { get; }

        public ConcurrentQueue<ManifestFile> Installed { get; } = new();

        public ConcurrentQueue<FailedFile> Failed { get; } = new();

        public PatchProgressTracker Tracker { get; }

        /// <summary>
        /// Пакет остановлен: источники признаны недоступными либо достигнут порог
        /// подряд недостижимых файлов (<see cref="RegisterUnreachable"/>).
        /// </summary>
        public bool StopRequested => SourcesUnavailable || Volatile.Read(ref _consecutiveUnreachable) >= _unreachableLimit;

        /// <summary>
        /// Пакет прерван из-за недоступности источников, а не по другим причинам.
        /// </summary>
        public bool SourcesUnavailable => Volatile.Read(ref _sourcesUnavailable) != 0;

        /// <summary>
        /// Ошибка, по которой источники признаны недоступными.
        /// </summary>
        public Exception? UnavailableError { get; private set; }

        public void ResetUnreachable()
        {
            // Запись выполняется только при ненулевом счётчике.
            if (Volatile.Read(ref _consecutiveUnreachable) != 0)
            {
                Interlocked.Exchange(ref _consecutiveUnreachable, 0);
            }
        }

        /// <summary>
        /// Засчитывает недостижимый файл; по достижении порога останавливает пакет.
        /// </summary>
        public void RegisterUnreachable(Exception error)
        {
            // Any increment at or past the limit continues, but the exchange below lets only the
            // first one record the error and cancel.
            if (Interlocked.Increment(ref _consecutiveUnreachable) < _unreachableLimit)
            {
                return;
            }

            // Пакет уже остановлен другим воркером.
            if (Interlocked.Exchange(ref _sourcesUnavailable, 1) != 0)
            {
                return;
            }

            // Written after the flag and read only once all workers have finished, so PatchAsync
            // sees it whenever SourcesUnavailable is true.
            UnavailableError = error;

            try
            {
                _workCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Патчер уже завершил работу.
            }
        }
    }

    /// <summary>
    /// Передаёт уведомления загрузки дальше и сбрасывает счётчик недостижимости
    /// при получении данных.
    /// </summary>
    private sealed class BatchObserver : IDownloadObserver
    {
        private readonly IDownloadObserver _inner;
        private readonly BatchContext _context;
        private int _receivedBytes;

        public BatchObserver(IDownloadObserver inner, BatchContext context)
        {
            _inner = inner;
            _context = context;
        }

        /// <summary>
        /// Загрузка файла получила хотя бы один байт данных.
        /// </summary>
        public bool ReceivedBytes => Volatile.Read(ref _receivedBytes) != 0;

        public void OnAttemptStarted(FileSource source, long resumeOffset, long? totalLength)
            => _inner.OnAttemptStarted(source, resumeOffset, totalLength);

        public void OnBytesWritten(int count)
        {
            _inner.OnBytesWritten(count);

            // Zero or negative counts are passed on but do not mark data as received.
            if (count <= 0)
            {
                // Только запись с полезной нагрузкой считается получением данных.
                return;
            }

            // Never cleared for this file, even when an integrity retry restarts it from zero, so
            // a file that received any data is never counted as unreachable.
            Volatile.Write(ref _receivedBytes, 1);
            // The unreachable chain breaks as soon as any worker gets data, even before its file
            // is installed.
            _context.ResetUnreachable();
        }

        public void OnBytesDiscarded(long count) => _inner.OnBytesDiscarded(count);
    }
}
