using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Progress;

namespace VelvaLin.Updater.Patching;

/// <summary>
/// Потокобезопасный счётчик прогресса одного обновления.
/// <para>
/// Скорость («Б/с») и оценка «осталось» строятся по сетевому трафику. Процент
/// выполнения строится по размерам файлов из манифеста.
/// </para>
/// </summary>
internal sealed class PatchProgressTracker
{
    /// <summary>Потолок доли одного файла, пока его распаковка ещё идёт.</summary>
    internal const double InFlightCap = 0.99;

    /// <summary>
    /// Окно скорости для оценки «Осталось» — последняя минута, чтобы короткие
    /// всплески не дёргали обратный отсчёт.
    /// </summary>
    internal static readonly TimeSpan EtaSpeedWindow = TimeSpan.FromMinutes(1);

    private static readonly double MaxEtaSeconds = TimeSpan.FromDays(365).TotalSeconds;

    private readonly object _lock = new();
    private readonly Dictionary<ManifestFile, FileProgress> _active = new(ReferenceEqualityComparer.Instance);
    private readonly SpeedMeter _networkSpeed;
    private readonly SpeedMeter _etaSpeed;

    private long _networkBytes;   // сетевые байты: по ним считается «Б/с»
    private long _doneBytes;      // сумма Size завершённых файлов
    private long _donePackedBytes;

    // Число файлов — только завершённые: для файлов в полёте учитывается доля байт.
    private int _filesDone;
    private int _filesFailed;
    private long _sequence;
    private string? _mirror;

    public PatchProgressTracker(
        IReadOnlyList<ManifestFile> files,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(files);

        var total = 0L;
        foreach (var file in files)
        {
            total += Math.Max(0L, file.Size);
        }
        BytesTotal = total;
        FilesTotal = files.Count;
        _networkSpeed = new SpeedMeter(timeProvider);
        _etaSpeed = new SpeedMeter(timeProvider, EtaSpeedWindow);
    }

    /// <summary>Размер всех файлов обновления, байт.</summary>
    public long BytesTotal { get; }

    /// <summary>Сколько файлов обновления в плане.</summary>
    public int FilesTotal { get; }

    /// <summary>Байт, реально скачанных по сети, нарастающим итогом.</summary>
    public long NetworkBytes
    {
        get { lock (_lock) { return _networkBytes; } }
    }

    /// <summary>Файлов завершено.</summary>
    public int FilesDone
    {
        get { lock (_lock) { return _filesDone; } }
    }

    /// <summary>Файлов, исчерпавших все зеркала.</summary>
    public int FilesFailed
    {
        get { lock (_lock) { return _filesFailed; } }
    }

    /// <summary>Начинает отслеживать файл обновления.</summary>
    public IDownloadObserver StartFile(ManifestFile file, long? expectedLength = null)
    {
        ArgumentNullException.ThrowIfNull(file);

        // Ожидаемая длина: переданная явно, иначе сжатый размер из манифеста,
        // иначе размер файла.
        var length = expectedLength is > 0
            ? expectedLength.Value
            : file.PackedSize is > 0 ? file.PackedSize.Value : file.Size;
        lock (_lock)
        {
            var progress = new FileProgress(this, file, length, ++_sequence);
            _active[file] = progress;
            return progress;
        }
    }

    /// <summary>Обнуляет отслеживание файла с начала (битый фрагмент — скачиваем заново).</summary>
    public void ResetFile(ManifestFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        lock (_lock)
        {
            if (_active.TryGetValue(file, out var progress))
            {
                progress.ResetUnsafe();
            }
        }
    }

    /// <summary>Файл обновлён и проверен: его доля считается законченной.</summary>
    public void CompleteFile(ManifestFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        lock (_lock)
        {
            _donePackedBytes += _active.Remove(file, out var progress)
                ? progress.PackedLengthUnsafe()
                : file.PackedSize is > 0 ? file.PackedSize.Value : Math.Max(0L, file.Size);
            _doneBytes += Math.Max(0L, file.Size);
            _filesDone++;
        }
    }

    /// <summary>Файл не удалось обновить (все зеркала исчерпаны).</summary>
    public void FailFile(ManifestFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        lock (_lock)
        {
            _active.Remove(file);
            _filesFailed++;
        }
    }

    /// <summary>Снимок прогресса для фоновых сообщений.</summary>
    public UpdateProgress Snapshot()
    {
        long done;
        long packedDone;
        int filesDone;
        string? mirror;
        string[] active;
        double bytesPerSecond;
        double etaBytesPerSecond;

        lock (_lock)
        {
            // Считается под тем же замком, под которым файлы двигают свои счётчики.
            done = ComputeBytesDoneUnsafe();
            packedDone = ComputePackedDoneUnsafe();
            filesDone = _filesDone;
            mirror = _mirror;
            active = _active.Values.OrderBy(e => e.Sequence).Select(e => e.File.LocalPath).ToArray();

            // Скорость и «осталось» идут по сетевому трафику.
            _networkSpeed.Push(_networkBytes);
            bytesPerSecond = _networkSpeed.BytesPerSecond;
            _etaSpeed.Push(_networkBytes);
            etaBytesPerSecond = _etaSpeed.BytesPerSecond;
        }

        // Остаток по размерам файлов переводится в сетевые байты по уже
        // наблюдённому отношению сжатого объёма к распакованному.
        var packedRatio = done > 0 && packedDone > 0 ? (double)packedDone / done : 1d;
        var remainingNetwork = Math.Max(0L, BytesTotal - done) * packedRatio;

        return new UpdateProgress
        {
            Phase = UpdatePhase.Downloading,
            Percent = ComputePercent(done, BytesTotal, filesDone, FilesTotal),
            BytesDone = done,
            BytesTotal = BytesTotal,
            FilesDone = filesDone,
            FilesTotal = FilesTotal,
            BytesPerSecond = bytesPerSecond,
            Eta = EstimateEta((long)Math.Min(remainingNetwork, long.MaxValue), etaBytesPerSecond),
            CurrentFile = active.Length > 0 ? active[^1] : string.Empty,
            ActiveFiles = active,
            ActiveWorkers = active.Length,
            Mirror = mirror ?? string.Empty,
        };
    }

    /// <summary>Процент по байтам, а без них — по числу файлов, в пределах [0; 100].</summary>
    internal static double ComputePercent(long done, long total, int filesDone, int filesTotal)
    {
        double percent;
        if (total > 0)
        {
            percent = 100.0 * done / total;
        }
        else if (filesTotal > 0)
        {
            percent = 100.0 * filesDone / filesTotal;
        }
        else
        {
            percent = 100;
        }

        return Math.Clamp(percent, 0, 100);
    }

    /// <summary>Оставшееся время; <c>null</c> — нет устойчивой скорости или оценка больше года.</summary>
    internal static TimeSpan? EstimateEta(long remaining, double bytesPerSecond)
    {
        if (bytesPerSecond <= 1 || double.IsNaN(bytesPerSecond))
        {
            return null;
        }

        var seconds = Math.Max(0L, remaining) / bytesPerSecond;
        return seconds <= MaxEtaSeconds ? TimeSpan.FromSeconds(seconds) : null;
    }

    private long ComputePackedDoneUnsafe()
    {
        var done = _donePackedBytes;
        foreach (var progress in _active.Values)
        {
            done += progress.PackedContributionUnsafe();
        }
        return Math.Max(0L, done);
    }

    private long ComputeBytesDoneUnsafe()
    {
        var done = _doneBytes;
        foreach (var progress in _active.Values)
        {
            done += progress.ContributionUnsafe();
        }

        return Math.Clamp(done, 0L, BytesTotal);
    }

    /// <summary>
    /// Прогресс одного скачиваемого файла: смещение докачки, записанные и
    /// отброшенные байты текущей попытки.
    /// </summary>
    private sealed class FileProgress : IDownloadObserver
    {
        private readonly PatchProgressTracker _owner;
        private readonly long _expectedLength;
        private long _resumeOffset;
        private long _written;
        private long _discarded;
        private long? _totalLength;

        public FileProgress(PatchProgressTracker owner, ManifestFile file, long expectedLength, long sequence)
        {
            _owner = owner;
            File = file;
            _expectedLength = expectedLength;
            Sequence = sequence;
        }

        /// <summary>Файл, на который ведётся отсчёт.</summary>
        public ManifestFile File { get; }

        /// <summary>Порядок старта: последние запущенные файлы идут в конце списка.</summary>
        public long Sequence { get; }

        public void OnAttemptStarted(FileSource source, long resumeOffset, long? totalLength)
        {
            ArgumentNullException.ThrowIfNull(source);

            lock (_owner._lock)
            {
                _resumeOffset = Math.Max(0L, resumeOffset);
                _written = 0;
                _discarded = 0;
                if (totalLength is > 0)
                {
                    _totalLength = totalLength;
                }

                // Для снимка — зеркало, с которого сейчас качается файл, а не первое по порядку.
                _owner._mirror = source.Mirror?.Name ?? source.Uri.Host;
            }
        }

        public void OnBytesWritten(int count)
        {
            if (count <= 0)
            {
                return;
            }

            lock (_owner._lock)
            {
                _written += count;
                _owner._networkBytes += count;
            }
        }

        public void OnBytesDiscarded(long count)
        {
            if (count <= 0)
            {
                return;
            }

            lock (_owner._lock)
            {
                _discarded += count;
            }
        }

        /// <remarks>Вызывать под <see cref="_owner"/>._lock.</remarks>
        public void ResetUnsafe()
        {
            _resumeOffset = 0;
            _written = 0;
            _discarded = 0;
            _totalLength = null;
        }

        /// <summary>Сжатая длина файла: названная сервером, иначе ожидаемая.</summary>
        /// <remarks>Вызывать под <see cref="_owner"/>._lock.</remarks>
        public long PackedLengthUnsafe() => _totalLength is > 0 ? _totalLength.Value : Math.Max(0L, _expectedLength);

        /// <summary>
        /// Доля файла в сжатых байтах: пройденный объём (resumeOffset + Written − Discarded),
        /// не больше <see cref="InFlightCap"/> от сжатой длины.
        /// </summary>
        public long PackedContributionUnsafe()
        {
            long disk = Math.Max(0L, _resumeOffset + _written - _discarded);
            long packedLength = PackedLengthUnsafe();
            if (packedLength <= 0 || disk <= 0 || File.Size <= 0)
            {
                return 0;
            }

            return (long)(packedLength * Math.Min((double)disk / packedLength, InFlightCap));
        }

        /// <summary>
        /// Доля файла на шкале процента: пройденная часть сжатого объёма
        /// (resumeOffset + Written − Discarded), не больше <see cref="InFlightCap"/>,
        /// умноженная на <see cref="File"/>.Size.
        /// </summary>
        public long ContributionUnsafe()
        {
            long size = Math.Max(0L, File.Size);
            if (size == 0)
            {
                return 0;
            }

            long net = Math.Max(0L, _resumeOffset + _written - _discarded);

            long packedLength;
            double fraction;
            if (_totalLength is > 0)
            {
                packedLength = _totalLength.Value;
                fraction = Math.Min(net / (double)packedLength, InFlightCap);
            }
            else
            {
                packedLength = _expectedLength;
                fraction = Math.Min(net / (double)packedLength, InFlightCap);
            }

            if (packedLength <= 0 || net == 0)
            {
                return 0;
            }

            return (long)(size * fraction);
        }
    }
}
