using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Install;

namespace VelvaLin.Updater.Storage;

/// <summary>Значения, из которых строятся настройки по умолчанию для всех общих JSON-хранилищ.</summary>
internal static class JsonFileStoreDefaults
{
    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };

        // После MakeReadOnly настройки неизменяемы и могут разделяться всеми хранилищами.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    public static JsonSerializerOptions SerializerOptions { get; } = Create();
}

    /// <summary>
    /// JSON-хранилище значения общего типа. Сохраняет и загружает целую структуру одним обращением;
    /// файл предварительно не создаётся, а пустое, отсутствующее и сбойное хранилище отдаёт новое
    /// значение по умолчанию вместо исключения.
    /// </summary>
    /// <typeparam name="T">Тип значения.</typeparam>
    /// <remarks>
    /// Синхронизация чтения и записи обеспечивается монитором; процессы не разделяют состояние.
    /// </remarks>
    public sealed class JsonFileStore<T> : IJsonFileStore<T>
        where T : class, new()
    {
        private readonly JsonSerializerOptions _serializerOptions;
        private readonly IAtomicFileWriter _writer;
        private readonly TimeProvider _timeProvider;
        private readonly object _lock = new();

        /// <summary>Создаёт хранилище.</summary>
        /// <param name="filePath">Путь к файлу хранилища.</param>
        /// <param name="serializerOptions">Параметры сериализации; по умолчанию – <see cref="DefaultSerializerOptions"/>.</param>
        /// <param name="writer">Запись с переименованием; по умолчанию – <see cref="AtomicFileWriter"/>.</param>
        /// <param name="timeProvider">Источник отметок времени; по умолчанию – системные часы.</param>
        public JsonFileStore(string filePath, JsonSerializerOptions? serializerOptions = null,
            IAtomicFileWriter? writer = null, TimeProvider? timeProvider = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

            FilePath = filePath;
            _serializerOptions = serializerOptions ?? DefaultSerializerOptions;
            _writer = writer ?? new AtomicFileWriter();
            _timeProvider = timeProvider ?? TimeProvider.System;
        }

        /// <summary>Параметры сериализации по умолчанию: camelCase, запись с отступами, комментарии и хвостовые запятые разрешены, перечисления пишутся строкой.</summary>
        public static JsonSerializerOptions DefaultSerializerOptions => JsonFileStoreDefaults.SerializerOptions;

        /// <summary>Путь к файлу хранилища.</summary>
        public string FilePath { get; }

        private static ReadOnlySpan<byte> Utf8ByteOrderMark => "\uFEFF"u8;

        /// <summary>
        /// Загружает значение. Отсутствующий, пустой и сбойный файл дают значение по умолчанию; сбойный файл
        /// предварительно сохраняется с меткой времени. Остальные ошибки ввода-вывода и безопасности
        /// всплывают вызывающему коду.
        /// </summary>
        /// <returns>Загруженное значение либо значение по умолчанию.</returns>
        public T Load()
        {
            // The lock covers the read and the backup, so concurrent Load calls on one instance do
            // not back up the same file twice. Other instances and processes are not excluded.
            lock (_lock)
            {
                byte[] bytes;

                try
                {
                    bytes = File.ReadAllBytes(FilePath);
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    return new T();
                }

                try
                {
                    // A file holding the JSON literal null deserializes to null and is replaced by
                    // a new T(). Comments and trailing commas are accepted by the default options.
                    return JsonSerializer.Deserialize<T>(SkipUtf8Bom(bytes), _serializerOptions) ?? new T();
                }
                catch (JsonException)
                {
                    // After a successful move the next Save writes a fresh file. If only the copy
                    // succeeds, the bad file stays in place, and each later Load backs it up again
                    // under a new counter name.
                    BackupCorruptFile();
                    return new T();
                }
            }
        }

        /// <summary>Сохраняет значение. <b>Полная замена:</b> прежнее содержимое файла заменяется, поэтому сначала нужно загрузить значение и изменить только нужные поля.</summary>
        /// <param name="value">Сохраняемое значение.</param>
        /// <exception cref="ArgumentNullException">value равен null.</exception>
        public void Save(T value)
        {
            ArgumentNullException.ThrowIfNull(value);

            // Serializing before taking the lock keeps the lock short. A serialization exception
            // leaves the file untouched.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, _serializerOptions);

            lock (_lock)
            {
                _writer.WriteAllBytes(FilePath, bytes);
            }
        }

        /// <summary>Переносит битый файл в свободное имя с маркой времени UTC; имя занято – к нему дописывается счётчик, а при неудаче переноса файл копируется.</summary>
        private void BackupCorruptFile()
        {
            var stamp = _timeProvider.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var destination = FilePath + ".corrupt-" + stamp;

            // Метка с точностью до секунды может совпасть с прежней копией, поэтому при занятом имени
            // к нему добавляется счётчик вместо перезаписи.
            var candidate = destination;
            var attempt = 1;

            // Directories are checked too, since a move onto a directory name fails. A repeat
            // within the same second gives ".corrupt-<stamp>-1", then "-2".
            while (File.Exists(candidate) || Directory.Exists(candidate))
            {
                candidate = destination + "-" + attempt.ToString(CultureInfo.InvariantCulture);
                attempt++;
            }

            try
            {
                File.Move(FilePath, candidate, overwrite: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Перенос не удался (например, файл удерживается другим процессом) – пробуем сделать копию.
                try
                {
                    File.Copy(FilePath, candidate, overwrite: false);
                }
                catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>Пропускает метку порядка байт UTF-8, если она присутствует.</summary>
        /// <param name="bytes">Содержимое файла.</param>
        /// <returns>Те же байты, либо представление без первых трёх байт.</returns>
        private static ReadOnlySpan<byte> SkipUtf8Bom(byte[] bytes)
        {
            ReadOnlySpan<byte> span = bytes;
            return span.StartsWith(Utf8ByteOrderMark) ? span[Utf8ByteOrderMark.Length..] : span;
        }
    }

    /// <summary>
    /// Сеанс работы с настройками поверх JSON-хранилища: повторяет чтение при временных ошибках
    /// и при сохранении без известного состояния диска переносит с диска поля, не изменённые в памяти.
    /// </summary>
    /// <typeparam name="T">Тип настроек.</typeparam>
    public sealed class JsonSettingsSession<T>
        where T : class, new()
    {
        private readonly IJsonFileStore<T> _store;
        private readonly JsonSerializerOptions _serializerOptions;
        private readonly int _readAttempts;
        private readonly TimeSpan _retryDelay;

        /// <summary>Создаёт сеанс.</summary>
        /// <param name="store">Хранилище настроек.</param>
        /// <param name="serializerOptions">Параметры сериализации для сравнения значений; по умолчанию – <see cref="JsonFileStore{T}.DefaultSerializerOptions"/>.</param>
        /// <param name="readAttempts">Число попыток чтения; не меньше одной.</param>
        /// <param name="retryDelay">Пауза между попытками; по умолчанию 100 мс.</param>
        public JsonSettingsSession(IJsonFileStore<T> store, JsonSerializerOptions? serializerOptions = null,
            int readAttempts = 3, TimeSpan? retryDelay = null)
        {
            ArgumentNullException.ThrowIfNull(store);

            _store = store;
            _serializerOptions = serializerOptions ?? JsonFileStore<T>.DefaultSerializerOptions;
            // Zero or negative attempts still perform one read. A negative delay becomes zero,
            // which disables the sleep.
            _readAttempts = Math.Max(1, readAttempts);

            var delay = retryDelay ?? TimeSpan.FromMilliseconds(100);
            _retryDelay = delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
        }

        /// <summary>Известно ли, что хранится на диске.</summary>
        public bool IsDiskStateKnown { get; private set; }

        /// <summary>
        /// Загружает настройки, повторяя чтение при ошибках ввода-вывода и доступа.
        /// </summary>
        /// <param name="error">Последняя ошибка либо <c>null</c>.</param>
        /// <returns>Загруженные настройки либо <c>null</c> при неудаче.</returns>
        public T? TryLoad(out Exception? error)
        {
            error = null;

            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // The interface result may be null, so a missing value counts as defaults and
                    // still marks the disk state known.
                    var value = _store.Load() ?? new T();
                    IsDiskStateKnown = true;
                    error = null;
                    return value;
                }
                catch (Exception ex)
                {
                    IsDiskStateKnown = false;
                    error = ex;

                    // Only I/O and access errors are retried; any other exception returns null at
                    // once. With 3 attempts and 100 ms, a persistent I/O error costs two sleeps,
                    // about 200 ms, before giving up.
                    if (ex is not (IOException or UnauthorizedAccessException) || attempt >= _readAttempts)
                        return default;
                }

                // Reached only after a retryable failure, because every other path has returned.
                if (_retryDelay > TimeSpan.Zero)
                    Thread.Sleep(_retryDelay);
            }
        }

        /// <summary>Отмечает состояние диска как известное.</summary>
        public void MarkDiskStateKnown()
        {
            IsDiskStateKnown = true;
        }

        /// <summary>
        /// Сохраняет настройки. Если состояние диска неизвестно, сначала читает файл и переносит
        /// из него значения полей, оставшихся в памяти по умолчанию.
        /// </summary>
        /// <param name="value">Сохраняемые настройки.</param>
        /// <param name="error">Ошибка либо <c>null</c>.</param>
        /// <returns><c>true</c>, если сохранение удалось.</returns>
        public bool TrySave(T value, out Exception? error)
        {
            ArgumentNullException.ThrowIfNull(value);

            error = null;

            // The merge runs only before a successful load, or after a failed one. Setting the
            // flag afterwards keeps later saves from merging again over values just written.
            if (!IsDiskStateKnown)
            {
                T disk;

                try
                {
                    disk = _store.Load() ?? new T();
                }
                catch (Exception ex)
                {
                    error = ex;
                    // If the disk cannot be read, the save is abandoned rather than replacing
                    // content that was never merged.
                    return false;
                }

                MergeUnchangedFromDisk(value, disk, _serializerOptions);
                IsDiskStateKnown = true;
            }

            try
            {
                _store.Save(value);
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>Переносит с диска значения свойств, которые в памяти совпадают со значениями по умолчанию.</summary>
        internal static void MergeUnchangedFromDisk(T memory, T disk, JsonSerializerOptions options)
        {
            var defaults = new T();

            foreach (var property in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers and properties without both accessors are skipped, because
                // GetValue/SetValue would need index arguments or fail.
                if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length != 0)
                    continue;

                var memoryValue = property.GetValue(memory);
                var defaultValue = property.GetValue(defaults);

                // A property whose in-memory value serializes the same as on a fresh new T() is
                // taken from disk, so a value deliberately reset to its default is overwritten by
                // the disk value. Reference-type properties are replaced whole, not merged inside.
                // For example, with default "stable", memory "stable" and disk "beta", the result
                // is "beta".
                if (SameJson(memoryValue, defaultValue, property.PropertyType, options))
                    property.SetValue(memory, property.GetValue(disk));
            }
        }

        private static bool SameJson(object? left, object? right, Type type, JsonSerializerOptions options)
        {
            return string.Equals(JsonSerializer.Serialize(left, type, options),
                JsonSerializer.Serialize(right, type, options), StringComparison.Ordinal);
        }
    }
