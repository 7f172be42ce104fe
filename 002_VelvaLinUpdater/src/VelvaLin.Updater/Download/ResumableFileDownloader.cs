/*
 * Downloads one file into a partial file on disk, trying the given sources in order and retrying
 * each up to a configured number of attempts, resuming from whatever length is already on disk.
 * DownloadAsync runs the retry loop. RunAttemptAsync checks the part against the expected length
 * and the server reply, and CopyToPartAsync appends or rewrites the body. Each attempt returns an
 * AttemptResult that tells the loop whether to finish, retry or move to the next source. One
 * ProgressTracker lives across all attempts and reports to the observer, and mirrors are credited
 * or blamed through the mirror provider.
 */
using System.Buffers;
using System.Net;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Download;

/// <summary>
/// Файл за одно или несколько скачиваний: докачивается, пробует другие зеркала и сверяет размер
/// с ожидаемым.
/// </summary>
public sealed class ResumableFileDownloader : IResumableDownloader
{
    /// <summary>
    /// Size of both the pooled read buffer and the file stream's own buffer.
    /// </summary>
    private const int BufferSize = 64 * 1024;

    // На сколько должен вырасти частично скачанный файл, чтобы счётчик попыток начался заново.
    internal const long MinProgressBytes = 64 * 1024;

    // Предохранитель: сколько раз за одно скачивание счётчик попыток может начаться заново из-за прогресса.
    internal const int MaxProgressResets = 100;

    private readonly IRemoteFileClient _client;
    private readonly IMirrorProvider _mirrors;
    private readonly UpdaterOptions _options;
    /// <summary>
    /// Clock used only for retry delays; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider _time;

    public ResumableFileDownloader(
        IRemoteFileClient client,
        IMirrorProvider mirrors,
        UpdaterOptions options,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(options);

        _client = client;
        _mirrors = mirrors;
        _options = options;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns on the first completed attempt. Throws DownloadFailedException with every collected
    /// attempt error once all sources are used up. Cancellation of ct propagates instead of being
    /// collected, because the network-failure filters reject it.
    /// </summary>
    public async Task<DownloadOutcome> DownloadAsync(
        IReadOnlyList<FileSource> sources,
        string partPath,
        long? expectedLength,
        IDownloadObserver? observer,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentException.ThrowIfNullOrWhiteSpace(partPath);
        // A null length passes and means the size is unknown, which disables the overrun and
        // short-read checks later.
        if (expectedLength is < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(expectedLength), expectedLength, "Длина файла не может быть отрицательной.");
        }
        ct.ThrowIfCancellationRequested();

        var fullPartPath = Path.GetFullPath(partPath);

        // Иначе открытие файла упадёт с DirectoryNotFoundException.
        var directory = Path.GetDirectoryName(fullPartPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // An empty list fails with no inner errors, and the file is named from the part path
        // alone.
        if (sources.Count == 0)
        {
            throw new DownloadFailedException(DescribeFile(null, fullPartPath), Array.Empty<Exception>());
        }

        // A zero or negative setting still gives each source one attempt.
        var maxAttempts = Math.Max(1, _options.MaxAttemptsPerSource);
        var progress = new ProgressTracker(observer);
        var errors = new List<Exception>();
        var attemptsUsed = 0;
        // Starts from the length already on disk, so a part left by an earlier run does not count
        // as progress.
        var bestPartLength = GetPartLength(fullPartPath);
        var progressResets = 0;

        for (var sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
        {
            var source = sources[sourceIndex];
            // A null entry throws only when reached, after earlier sources were already tried.
            ArgumentNullException.ThrowIfNull(source, nameof(sources));

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                // Counts attempts across all sources and all progress resets, and is reported in
                // the outcome.
                attemptsUsed++;

                var result = await RunAttemptAsync(source, fullPartPath, expectedLength, progress, ct).ConfigureAwait(false);

                if (result.Kind == AttemptKind.Completed)
                {
                    // A completion found locally, with the part already at the expected length, is
                    // not credited to the mirror.
                    if (result.ServedBySource && source.Mirror is { } mirror)
                    {
                        _mirrors.ReportSuccess(mirror);
                    }

                    return new DownloadOutcome(source, result.Length, attemptsUsed, progress.Resumed, result.ServedBySource);
                }

                // Error is always set for Transient and SourceFailed results by their factory
                // methods.
                errors.Add(result.Error!);

                // Источник отказал окончательно — повторять на нём бессмысленно.
                if (result.Kind == AttemptKind.SourceFailed)
                {
                    break;
                }

                // Файл заметно вырос с прошлой попытки — соединение рвётся, но данные идут, поэтому счётчик попыток
                // начинается заново.
                if (progressResets < MaxProgressResets && MadeProgress(fullPartPath, ref bestPartLength))
                {
                    progressResets++;
                    // The loop increment turns this into attempt 1. With maxAttempts 3, a source
                    // whose part grows by at least 64 KiB every try keeps being retried until
                    // MaxProgressResets. That count is shared by all sources, not reset per
                    // source.
                    attempt = 0;
                    if (!result.SkipDelay)
                    {
                        await DelayAsync(1, ct).ConfigureAwait(false);
                    }
                }
                else
                {
                    // Сервер молчит, а есть другой источник — переходим к нему без лишних попыток.
                    if (ServerSilenceException.IsSilence(result.Error) && sourceIndex < sources.Count - 1)
                    {
                        break;
                    }

                    // There is no wait after the final attempt on a source.
                    if (attempt < maxAttempts && !result.SkipDelay)
                    {
                        await DelayAsync(attempt, ct).ConfigureAwait(false);
                    }
                }
            }

            // Reached when attempts run out, the source failed for good, or silence sent the loop
            // to the next source.
            if (source.Mirror is { } failedMirror)
            {
                _mirrors.ReportFailure(failedMirror);
            }
        }

        // The message names the file from the first source's address.
        throw new DownloadFailedException(DescribeFile(sources[0].Uri, fullPartPath), errors);
    }

    /// <summary>
    /// Performs one request and write pass. Every early return deletes the part where its contents
    /// can no longer be appended to.
    /// </summary>
    private async Task<AttemptResult> RunAttemptAsync(
        FileSource source,
        string partPath,
        long? expectedLength,
        ProgressTracker progress,
        CancellationToken ct)
    {
        var uri = source.Uri;
        var existing = GetPartLength(partPath);

        // With a known length, a part longer than it is deleted, and a part exactly that long
        // finishes without any network call.
        if (expectedLength is { } knownLength)
        {
            if (existing > knownLength)
            {
                ResetPart(partPath, progress);
                existing = 0;
            }

            if (existing == knownLength)
            {
                // For an expected length of zero, this creates an empty file so the caller finds
                // one on disk.
                if (existing == 0)
                {
                    EnsurePartExists(partPath);
                }

                progress.AttemptStarted(source, existing, knownLength);
                return AttemptResult.Completed(existing, servedBySource: false);
            }
        }

        RemoteContent content;
        try
        {
            // Asks the server for data starting at the current part length.
            content = await _client.OpenReadAsync(uri, existing, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsNetworkFailure(ex, ct, reading: false))
        {
            // If the token fired during the failure, cancellation wins over classification.
            ct.ThrowIfCancellationRequested();
            return Classify(uri, ex, "Не удалось получить файл с сервера");
        }

        await using (content.ConfigureAwait(false))
        {
            // A size disagreement fails the whole source, so this mirror gets no retries.
            if (content.TotalLength is { } serverLength && expectedLength is { } expectedTotal
                && serverLength != expectedTotal)
            {
                return AttemptResult.SourceFailed(new RemoteFileException(
                    uri, null, false,
                    $"Размер файла на зеркале ({serverLength} Б) не совпадает с ожидаемым ({expectedTotal} Б)."));
            }

            long start;
            bool restart;

            // A 416 reply with the server total equal to a non-empty local part means the file is
            // already complete. Otherwise the part is deleted, and the delay is skipped only when
            // something was actually deleted, so the next attempt restarts from zero at once.
            if (content.IsRangeNotSatisfiable)
            {
                // "Диапазон не подходит", а у нас уже лежит файл полной длины — докачивать нечего.
                if (content.TotalLength == existing && existing > 0)
                {
                    progress.AttemptStarted(source, existing, content.TotalLength);
                    return AttemptResult.Completed(existing, servedBySource: true);
                }

                // Иначе частично скачанный файл не совпадает с файлом на сервере — начинаем заново.
                ResetPart(partPath, progress);
                return AttemptResult.Transient(new RemoteFileException(
                        uri,
                        HttpStatusCode.RequestedRangeNotSatisfiable,
                        true,
                        $"Сервер отклонил докачку с байта {existing}: частично скачанный файл не совпадает с файлом на сервере."),
                    skipDelay: existing > 0);
            }

            // Restart is true here only for an empty or missing part, which FileMode.Create then
            // starts fresh.
            if (content.Offset == existing)
            {
                start = existing;
                restart = existing == 0;
            }
            else if (content.Offset == 0)
            {
                // Сервер не поддерживает диапазоны и отдал файл целиком.
                start = 0;
                restart = true;
            }
            else
            {
                // Data starting at any other offset cannot be appended, so the part is dropped and
                // the next attempt starts from zero.
                ResetPart(partPath, progress);
                return AttemptResult.Transient(new RemoteFileException(
                    uri, null, true,
                    $"Сервер вернул данные с байта {content.Offset}, а запрошены с байта {existing}."));
            }

            // The caller's expected length takes precedence over the server's total. When both are
            // null, no length checks are made.
            var total = expectedLength ?? content.TotalLength;
            // This can happen only without an expected length, when the server total is smaller
            // than the existing part.
            if (total is { } maxLength && start > maxLength)
            {
                // Частично скачанный файл длиннее всего файла — дописывать к нему нельзя.
                ResetPart(partPath, progress);
                return AttemptResult.Transient(new RemoteFileException(
                    uri, null, true, $"Частично скачанный файл ({start} Б) длиннее файла на сервере ({maxLength} Б)."), skipDelay: true);
            }

            progress.AttemptStarted(source, start, total);

            return await CopyToPartAsync(content.Stream, uri, partPath, restart, start, total, progress, ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns Completed, Transient or SourceFailed. Write failures, and failures outside the body
    /// read, propagate as exceptions.
    /// </summary>
    private static async Task<AttemptResult> CopyToPartAsync(
        Stream body,
        Uri uri,
        string partPath,
        bool restart,
        long startOffset,
        long? knownLength,
        ProgressTracker progress,
        CancellationToken ct)
    {
        // Counts from the start offset, so every comparison uses the whole-file length.
        var written = startOffset;
        // The rented array may be larger than requested; the code only ever uses the first
        // BufferSize bytes.
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            // FileShare.None keeps other writers away from the part while it is being written.
            var output = new FileStream(
                partPath,
                restart ? FileMode.Create : FileMode.Append,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous);

            await using (output.ConfigureAwait(false))
            {
                // Сбой записи в файл — локальная ошибка (например, нет места на диске), а не обрыв соединения.
                var reading = false;
                try
                {
                    while (true)
                    {
                        // The flag is true only around the read, so only exceptions thrown by the
                        // body read are classified as network failures.
                        reading = true;
                        var read = await body.ReadAsync(buffer.AsMemory(0, BufferSize), ct).ConfigureAwait(false);
                        reading = false;
                        if (read == 0)
                        {
                            break;
                        }

                        // Checked before writing, so the part never grows past the total. Example:
                        // total 1000, written 990 and read 20 gives SourceFailed, and none of
                        // those 20 bytes is written.
                        if (knownLength is { } total && written + read > total)
                        {
                            return AttemptResult.SourceFailed(new RemoteFileException(
                                uri, null, false, $"Сервер прислал больше данных, чем размер файла ({total} Б)."));
                        }

                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        written += read;
                        progress.BytesWritten(read);
                    }

                    // Часть данных ещё в .NET-овом буфере — перед сверкой длин иначе легко обрезать файл.
                    await output.FlushAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (reading && IsNetworkFailure(ex, ct, reading: true))
                {
                    ct.ThrowIfCancellationRequested();
                    return Classify(uri, ex, "Обрыв соединения при скачивании");
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // A short body leaves the bytes already written on disk, so the next attempt resumes from
        // there. Without a known length, any clean end of stream counts as complete.
        if (knownLength is { } expected && written < expected)
        {
            return AttemptResult.Transient(new RemoteFileException(
                uri, null, true, $"Обрыв соединения: получено {written} Б из {expected} Б."));
        }

        return AttemptResult.Completed(written, servedBySource: true);
    }

    /// <summary>
    /// Negative option values are clamped to zero, and a zero delay skips waiting entirely.
    /// </summary>
    private async Task DelayAsync(int failedAttempt, CancellationToken ct)
    {
        var delay = RetryBackoff.GetDelay(
            failedAttempt,
            Math.Max(0, _options.RetryBaseDelayMs),
            Math.Max(0, _options.RetryMaxDelayMs));

        if (delay > TimeSpan.Zero)
        {
            await Task.Delay(delay, _time, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Отличить "сервер не отвечает" (повторять осмысленно) от "нам отказали" (повторять бессмысленно).
    /// </summary>
    private static bool IsNetworkFailure(Exception ex, CancellationToken ct, bool reading) => ex switch
    {
        OperationCanceledException => !ct.IsCancellationRequested,
        RemoteFileException or HttpRequestException or IOException or TimeoutException => true,
        ObjectDisposedException => reading,
        _ => false,
    };

    /// <summary>
    /// A RemoteFileException keeps its own transient flag. An HTTP error with a non-transient
    /// status fails the source. Everything else, including HTTP errors without a status, is
    /// retried.
    /// </summary>
    private static AttemptResult Classify(Uri uri, Exception ex, string context)
    {
        if (ex is RemoteFileException remote)
        {
            return remote.IsTransient
                ? AttemptResult.Transient(remote)
                : AttemptResult.SourceFailed(remote);
        }

        if (ex is HttpRequestException { StatusCode: { } status } && !IsTransientStatus(status))
        {
            return AttemptResult.SourceFailed(new RemoteFileException(uri, status, false, $"{context}: {ex.Message}", ex));
        }

        return AttemptResult.Transient(
            new RemoteFileException(uri, (ex as HttpRequestException)?.StatusCode, true, $"{context}: {ex.Message}", ex));
    }

    /// <summary>
    /// Example: 408, 429 and 503 are retried; 404 is not.
    /// </summary>
    private static bool IsTransientStatus(HttpStatusCode status) => status switch
    {
        HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests => true,
        _ => (int)status >= 500,
    };

    /// <summary>
    /// Выросла ли дозагруженная длина на порог против лучшего результата.
    /// </summary>
    private static bool MadeProgress(string partPath, ref long bestLength)
    {
        // Example: best 100000 and current 150000 give a gain of 50000, below 65536, so the result
        // is false. Current 170000 returns true and raises best to 170000. After a deletion the
        // current length is 0, so growth must again beat the old best.
        var current = GetPartLength(partPath);
        if (current - bestLength < MinProgressBytes)
        {
            return false;
        }

        bestLength = current;
        return true;
    }

    /// <summary>
    /// A missing part counts as length 0.
    /// </summary>
    private static long GetPartLength(string partPath)
    {
        var info = new FileInfo(partPath);
        return info.Exists ? info.Length : 0;
    }

    private static void ResetPart(string partPath, ProgressTracker progress)
    {
        // File.Delete does not throw when the file is missing. The tracker is then told the length
        // is 0, so the observer learns of any discarded bytes.
        File.Delete(partPath);
        progress.PartTruncated(0);
    }

    private static void EnsurePartExists(string partPath)
    {
        // OpenOrCreate leaves an existing file's contents untouched.
        using var stream = new FileStream(partPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Имя файла для сообщений об ошибке: из адреса, а если его нет — из пути без расширения ".part".
    /// </summary>
    internal static string DescribeFile(Uri? uri, string partPath)
    {
        // Example: the path /files/app%20v2.zip/ is trimmed and unescaped to "app v2.zip". Without
        // an address, "app.zip.part" gives "app.zip", and a name that comes out empty falls back
        // to the full path.
        if (uri is { IsAbsoluteUri: true })
        {
            var trimmed = uri.AbsolutePath.TrimEnd('/');
            var fromUri = Uri.UnescapeDataString(trimmed[(trimmed.LastIndexOf('/') + 1)..]);
            if (!string.IsNullOrWhiteSpace(fromUri))
            {
                return fromUri;
            }
        }

        var name = Path.GetFileName(partPath);
        if (name.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".part".Length];
        }

        return name.Length > 0 ? name : partPath;
    }

    /// <summary>
    /// Передаёт наблюдателю начало попыток, записанные и отброшенные байты.
    /// </summary>
    private sealed class ProgressTracker
    {
        private readonly IDownloadObserver? _observer;
        private bool _started;
        /// <summary>
        /// The part length the observer currently believes in: the last resume offset plus the
        /// bytes written since.
        /// </summary>
        private long _reported;

        public ProgressTracker(IDownloadObserver? observer) => _observer = observer;

        public bool Resumed { get; private set; }

        /// <summary>
        /// Reports only after the first attempt has started, and only when the part actually shrank
        /// below what was reported.
        /// </summary>
        public void PartTruncated(long newLength)
        {
            if (_started && _reported > newLength)
            {
                _observer?.OnBytesDiscarded(_reported - newLength);
                _reported = newLength;
            }
        }

        public void AttemptStarted(FileSource source, long resumeOffset, long? totalLength)
        {
            // Example: reported 5000 and a new attempt at offset 0 report 5000 discarded bytes
            // before the start.
            PartTruncated(resumeOffset);
            _started = true;
            _reported = resumeOffset;
            // Once set, Resumed stays true. It is also set by the local-completion path when the
            // part was already full.
            if (resumeOffset > 0)
            {
                Resumed = true;
            }

            _observer?.OnAttemptStarted(source, resumeOffset, totalLength);
        }

        public void BytesWritten(int count)
        {
            _reported += count;
            _observer?.OnBytesWritten(count);
        }
    }

    private enum AttemptKind { Completed, Transient, SourceFailed }

    /// <summary>
    /// Length is meaningful only for Completed, and Error only for the two failure kinds.
    /// </summary>
    private readonly record struct AttemptResult(
        AttemptKind Kind, long Length, bool ServedBySource, Exception? Error, bool SkipDelay)
    {
        public static AttemptResult Completed(long length, bool servedBySource)
            => new(AttemptKind.Completed, length, servedBySource, null, false);

        public static AttemptResult Transient(Exception error, bool skipDelay = false)
            => new(AttemptKind.Transient, 0, false, error, skipDelay);

        public static AttemptResult SourceFailed(Exception error) => new(AttemptKind.SourceFailed, 0, false, error, false);
    }
}
