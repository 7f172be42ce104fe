using System.Collections.Concurrent;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Internal;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Verify;

/// <summary>
/// Сличает файлы клиентской установки с манифестом обновления.
/// Каждый файл проверяется по размеру, а при необходимости – по контрольной сумме;
/// файлы проверяются параллельно на пуле потоков.
/// </summary>
public sealed class ClientVerifier : IClientVerifier
{
    /// <summary>
    /// Потолок параллельности, выбираемой автоматически.
    /// </summary>
    private const int MaxAutoParallelism = 8;

    /// <summary>
    /// Параллельность, выбираемая автоматически для носителя с задержкой позиционирования (HDD).
    /// На нём несколько параллельных чтений заставляют головку метаться между файлами,
    /// поэтому файлы разбираются последовательно.
    /// Ручная настройка <see cref="UpdaterOptions.MaxVerifyParallelism"/> этот порог не трогает.
    /// </summary>
    internal const int SeekPenaltyParallelism = 1;

    /// <summary>
    /// Параллельность, выбираемая автоматически, если свойства носителя определить не удалось.
    /// Ограничивает число потоков умеренным значением вместо всей ширины ядер.
    /// </summary>
    internal const int UnknownMediaParallelism = 2;

    private readonly IFileHasherProvider _hashers;
    private readonly IVerificationCache _cache;
    private readonly UpdaterOptions _options;
    private readonly TimeProvider _time;
    private readonly IStorageMediaProbe? _media;

    /// <summary>Создаёт проверщик.</summary>
    /// <param name="hashers">Поставщик алгоритмов контрольных сумм; при проверке выбирается по имени алгоритма манифеста.</param>
    /// <param name="cache">Кеш подтверждённых контрольных сумм.</param>
    /// <param name="options">Параметры обновления: параллельность и сохраняемые пути.</param>
    /// <param name="timeProvider">Источник времени; по умолчанию системное время.</param>
    /// <param name="mediaProbe">Датчик характеристик носителя; без него параллельность не подбирается по накопителю.</param>
    public ClientVerifier(IFileHasherProvider hashers, IVerificationCache cache, UpdaterOptions options,
        TimeProvider? timeProvider = null, IStorageMediaProbe? mediaProbe = null)
    {
        ArgumentNullException.ThrowIfNull(hashers);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(options);

        this._hashers = hashers;
        this._cache = cache;
        this._options = options;
        this._time = timeProvider ?? TimeProvider.System;
        this._media = mediaProbe;
    }

    /// <inheritdoc />
    public async Task<VerificationReport> VerifyAsync(GameManifest manifest, string clientDirectory, VerifyMode mode,
        Func<ManifestFile, bool>? scope, IProgress<VerifyProgress>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        if (string.IsNullOrWhiteSpace(clientDirectory))
            throw new ArgumentException("Не задана папка клиента.", nameof(clientDirectory));

        if (!Enum.IsDefined(mode))
            throw new ArgumentOutOfRangeException(nameof(mode), mode, "Неизвестный режим проверки.");

        ct.ThrowIfCancellationRequested();

        IFileHasher hasher;

        try
        {
            // Only NotSupportedException is turned into ManifestFormatException, so an unknown
            // algorithm name reads as a manifest fault. Any other exception from the provider
            // propagates unchanged.
            hasher = this._hashers.Get(manifest.HashAlgorithm);
        }
        catch (NotSupportedException ex)
        {
            throw new ManifestFormatException(
                $"Манифест использует неподдерживаемый алгоритм контрольной суммы «{manifest.HashAlgorithm}».", ex);
        }

        // With no scope the manifest's own list is used. A scope produces a filtered copy, so
        // FilesChecked counts only the files in scope.
        var files = scope is null
            ? manifest.Files
            : manifest.Files.Where(scope).ToList();

        var clientRoot = Path.GetFullPath(clientDirectory);

        // Полные пути и общий объём считаются заранее, без обращения к диску.
        var targets = new List<VerifyTarget>(files.Count);
        var bytesTotal = 0L;

        foreach (var file in files)
        {
            // Every path is resolved before any file is read. An exception here stops the run
            // before any progress is reported.
            targets.Add(new VerifyTarget(file, ClientPaths.ResolveUnderRoot(clientRoot, file.LocalPath)));
            // Negative sizes count as zero, as in CheckFileAsync, so per-file byte credits add up
            // to this total. Sizes 10, -5 and 20 give 30.
            bytesTotal += Math.Max(0L, file.Size);
        }

        var run = new VerifyRun(progress, this._time, targets.Count, bytesTotal);
        var started = this._time.GetTimestamp();

        var mismatches = new ConcurrentBag<FileMismatch>();

        // Sent before the loop, so the first report always shows zero progress.
        run.ReportInitial();

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = this.GetParallelism(clientRoot),
            CancellationToken = ct
        };

        // Bodies run concurrently, so mismatches go into a ConcurrentBag. On cancellation the loop
        // throws, and no final report or result is produced.
        await Parallel.ForEachAsync(targets, parallelOptions, async (target, token) =>
        {
            var mismatch = await CheckFileAsync(target, mode, hasher, run, token).ConfigureAwait(false);

            if (mismatch is not null)
                mismatches.Add(mismatch);
        }).ConfigureAwait(false);

        // Reached only after every file has completed. It reports the totals rather than the
        // counters, so the last report always shows everything done.
        run.ReportFinal();

        // The bag's order depends on thread timing, and sorting makes the report repeatable. The
        // ordinal tie-break orders names that differ only in case: "a.txt", "B.txt" and "A.txt"
        // sort as "A.txt", "a.txt", "B.txt".
        var sorted = mismatches
            .OrderBy(m => m.File.LocalPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(m => m.File.LocalPath, StringComparer.Ordinal)
            .ToList();

        return new VerificationReport
        {
            Mode = mode,
            FilesChecked = targets.Count,
            FilesHashed = run.FilesHashed,
            Mismatches = sorted,
            BytesHashed = run.BytesHashed,
            Parallelism = parallelOptions.MaxDegreeOfParallelism,
            Elapsed = this._time.GetElapsedTime(started)
        };
    }

    /// <summary>
    /// Выбирает число параллельных проверок: при ручной настройке возвращается заданное значение,
    /// иначе оно подбирается по числу ядер и типу носителя.
    /// </summary>
    internal int GetParallelism(string clientRoot)
    {
        // Положительное значение ручной настройки применяется как есть; 0 или отрицательное – автоподбор.
        if (this._options.MaxVerifyParallelism > 0)
            return this._options.MaxVerifyParallelism;

        // Sixteen cores give 8, four cores give 4.
        var auto = Math.Clamp(Environment.ProcessorCount, 1, MaxAutoParallelism);

        // Без датчика носитель не учитывается.
        if (this._media is null)
            return auto;

        bool? seekPenalty;

        try
        {
            seekPenalty = this._media.IncursSeekPenalty(clientRoot);
        }
        catch (Exception)
        {
            // Любая ошибка опроса – просто неизвестный носитель, а никак не причина провалить проверку.
            seekPenalty = null;
        }

        return seekPenalty switch
        {
            // Задержка позиционирования головки обесценивает параллельное чтение.
            true => SeekPenaltyParallelism,
            // SSD, NVMe или RAM-диск: полная параллельность дешева и даёт прирост.
            false => auto,
            // Носитель неизвестен – умеренная параллельность.
            null => Math.Min(auto, UnknownMediaParallelism)
        };
    }

    /// <summary>
    /// Сличает один файл и возвращает расхождение либо <c>null</c>, если с файлом всё в порядке.
    /// </summary>
    private async Task<FileMismatch?> CheckFileAsync(VerifyTarget target, VerifyMode mode, IFileHasher hasher,
        VerifyRun run, CancellationToken ct)
    {
        var file = target.File;
        var fullPath = target.FullPath;

        // Only the progress credit is clamped. A negative manifest size can never equal a disk
        // length, so such a file ends as SizeMismatch.
        var expectedBytes = Math.Max(0L, file.Size);

        // Checks run in parallel, so the reported current file is whichever one started last.
        run.StartFile(file);

        var info = new FileInfo(fullPath);

        if (!info.Exists)
        {
            this._cache.Remove(fullPath);
            // Every exit path calls CompleteFile exactly once, so filesChecked reaches the total.
            // The argument is the part of expectedBytes not yet credited through AddBytes.
            run.CompleteFile(expectedBytes);

            // Если на месте файла оказалась папка, причина указывается в отчёте.
            var detail = Directory.Exists(fullPath) ? "На месте файла находится папка." : null;
            return new FileMismatch(file, MismatchReason.Missing, detail);
        }

        // Сохраняемый пользовательский файл не проверяется вовсе: ни размер, ни контрольная сумма –
        // настройки игрока расходятся с любой выпущенной версией.
        if (this._options.IsPreserved(file.LocalPath))
        {
            run.CompleteFile(expectedBytes);
            return null;
        }

        var length = info.Length;
        var lastWriteUtc = info.LastWriteTimeUtc;

        if (length != file.Size)
        {
            this._cache.Remove(fullPath);
            run.CompleteFile(expectedBytes);

            return new FileMismatch(file, MismatchReason.SizeMismatch,
                $"Размер на диске {length} байт, в манифесте {file.Size} байт.");
        }

        // Such files are accepted on size alone, in every mode.
        if (!file.VerifyHash)
        {
            run.CompleteFile(expectedBytes);
            return null;
        }

        // Обычная проверка берёт контрольную сумму из кеша по пути, длине и времени записи.
        if (mode == VerifyMode.Quick && this._cache.TryGetHash(fullPath, length, lastWriteUtc, hasher.Algorithm, out var cachedHash))
        {
            run.CompleteFile(expectedBytes);
            return CompareHash(file, cachedHash, fromCache: true);
        }

        var hashedBytes = 0L;
        string hash;

        try
        {
            // Example: with 100 expected bytes, callbacks of 60 and 60 credit 60 and then 40, and
            // any later ones credit nothing.
            hash = await hasher.ComputeAsync(fullPath, bytesRead =>
            {
                // Начисления ограничены ожидаемым размером, чтобы прогресс не превысил общий объём.
                var delta = Math.Min(bytesRead, expectedBytes - hashedBytes);

                if (delta <= 0)
                    return;

                hashedBytes += delta;
                run.AddBytes(delta);
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Между проверкой размера и чтением файл мог исчезнуть.
            this._cache.Remove(fullPath);
            // Adds only the uncredited remainder, so this file still contributes exactly
            // expectedBytes.
            run.CompleteFile(expectedBytes - hashedBytes);

            return new FileMismatch(file, MismatchReason.Missing, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The cached hash is kept, because the file is still there.
            run.CompleteFile(expectedBytes - hashedBytes);
            return new FileMismatch(file, MismatchReason.Unreadable, ex.Message);
        }

        run.FileHashed();
        // A hash that differs from the manifest is cached too, so Quick mode reports the same
        // mismatch later without rereading the file.
        this._cache.SetHash(fullPath, length, lastWriteUtc, hasher.Algorithm, hash);
        // Makes up any shortfall. If 70 of 100 bytes were credited while hashing, 30 are added
        // here.
        run.CompleteFile(expectedBytes - hashedBytes);

        return CompareHash(file, hash, fromCache: false);
    }

    private static FileMismatch? CompareHash(ManifestFile file, string actualHash, bool fromCache)
    {
        // The comparison is ordinal, so "ABCD" and "abcd" do not match.
        if (string.Equals(actualHash, file.Hash, StringComparison.Ordinal))
            return null;

        var note = fromCache ? " (по кешу проверки)" : string.Empty;

        return new FileMismatch(file, MismatchReason.HashMismatch,
            $"Контрольная сумма на диске {actualHash}{note}, в манифесте {file.Hash}.");
    }

    /// <summary>
    /// Minimum gap between intermediate reports. ReportInitial and ReportFinal do not wait for it.
    /// </summary>
    internal static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(100);

    private readonly record struct VerifyTarget(ManifestFile File, string FullPath);

    /// <summary>
    /// Counters shared by concurrent file checks. Updates use Interlocked instead of a lock.
    /// </summary>
    private sealed class VerifyRun
    {
        private readonly IProgress<VerifyProgress>? _progress;
        private readonly TimeProvider _time;
        private readonly int _filesTotal;
        private readonly long _bytesTotal;
        private int _filesChecked;
        private int _filesHashed;
        private long _bytesHashed;
        private long _bytesChecked;
        private long _lastReportTimestamp;
        private string? _currentFile;

        public VerifyRun(IProgress<VerifyProgress>? progress, TimeProvider time, int filesTotal, long bytesTotal)
        {
            this._progress = progress;
            this._time = time;
            this._filesTotal = filesTotal;
            this._bytesTotal = bytesTotal;
            this._lastReportTimestamp = time.GetTimestamp();
        }

        /// <summary>
        /// Counts only files that were actually read; cache hits are not included.
        /// </summary>
        public int FilesHashed => Volatile.Read(ref this._filesHashed);

        public long BytesHashed => Interlocked.Read(ref this._bytesHashed);

        public void StartFile(ManifestFile file) => Volatile.Write(ref this._currentFile, file.LocalPath);

        public void AddBytes(long delta)
        {
            // bytesChecked also receives remainders from CompleteFile, while bytesHashed counts
            // only bytes that were read.
            Interlocked.Add(ref this._bytesChecked, delta);
            Interlocked.Add(ref this._bytesHashed, delta);
            this.TryReport();
        }

        public void CompleteFile(long remainingBytes)
        {
            if (remainingBytes > 0)
                Interlocked.Add(ref this._bytesChecked, remainingBytes);

            Interlocked.Increment(ref this._filesChecked);
            this.TryReport();
        }

        public void FileHashed() => Interlocked.Increment(ref this._filesHashed);

        public void ReportInitial()
        {
            // An empty run gets no initial report, but ReportFinal still sends 0 of 0.
            if (this._progress is null || this._filesTotal == 0)
                return;

            // Интервал следующих отчётов отсчитывается от первого отчёта.
            Interlocked.Exchange(ref this._lastReportTimestamp, this._time.GetTimestamp());
            this._progress.Report(this.Snapshot());
        }

        public void ReportFinal() => this._progress?.Report(new VerifyProgress(this._filesTotal, this._filesTotal,
            this._bytesTotal, this._bytesTotal, Volatile.Read(ref this._currentFile)));

        private void TryReport()
        {
            if (this._progress is null)
                return;

            var now = this._time.GetTimestamp();
            var last = Interlocked.Read(ref this._lastReportTimestamp);

            if (this._time.GetElapsedTime(last, now) < ReportInterval)
                return;

            // Only the thread that moves the timestamp reports for this interval. The others skip
            // without blocking.
            if (Interlocked.CompareExchange(ref this._lastReportTimestamp, now, last) != last)
                return;

            this._progress.Report(this.Snapshot());
        }

        private VerifyProgress Snapshot()
        {
            // Счётчики ограничены итогами, чтобы отчёт не превысил полный объём.
            var filesChecked = Math.Min(Volatile.Read(ref this._filesChecked), this._filesTotal);
            var bytesChecked = Math.Min(Interlocked.Read(ref this._bytesChecked), this._bytesTotal);

            return new VerifyProgress(filesChecked, this._filesTotal, bytesChecked, this._bytesTotal,
                Volatile.Read(ref this._currentFile));
        }
    }
}
