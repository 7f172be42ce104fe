using System.Text.Json.Serialization;

namespace VelvaLin.Updater.Options;

/// <summary>
/// Параметры обновлятора: манифест клиентской сборки, зеркала, формат и правила сохранения файлов.
///
/// Хранится в <c>updater.json</c>; отсутствующие поля получают значения по умолчанию
/// (<see cref="UpdaterOptionsLoader"/>).
/// </summary>
public sealed class UpdaterOptions
{
    /// <summary>Прямая ссылка на manifest.</summary>
    public string ManifestUrl { get; set; } = string.Empty;

    /// <summary>Зеркала скачивания.</summary>
    public List<MirrorOptions> Mirrors { get; set; } = new();

    /// <summary>Формат манифеста.</summary>
    public ManifestFormat ManifestFormat { get; set; }

    /// <summary>Формат пакета.</summary>
    public PackageFormat PackageFormat { get; set; }

    /// <summary>
    /// Шаблон URL файла. <c>{path}</c> — путь файла; шаблон обязан его содержать.
    /// По умолчанию <c>{path}</c>.
    /// </summary>
    public string FileUrlTemplate { get; set; } = "{path}";

    /// <summary>Удаляемый префикс локального пути.</summary>
    public string? LocalPathStripPrefix { get; set; }

    /// <summary>
    /// Файлы, которые обновлятор сохраняет как есть.
    /// Совпадение — точное по нормализованному пути (без учёта регистра).
    /// </summary>
    public List<string> PreserveLocalFiles { get; set; } = new();

    /// <summary>Имя служебной папки загрузок.</summary>
    public string TempDirectoryName { get; set; } = ".zallarex-download";

    /// <summary>Сколько файлов скачивать параллельно.</summary>
    public int MaxParallelDownloads { get; set; } = 4;

    /// <summary>Файлы меньше этого порога (байтов) считаются «мелкими».</summary>
    public long SmallFileThresholdBytes { get; set; } = 1024 * 1024;

    /// <summary>
    /// Сколько мелких файлов качать параллельно (см. <see cref="SmallFileThresholdBytes"/>).
    /// </summary>
    public int MaxParallelSmallDownloads { get; set; } = 16;

    /// <summary>Сколько попыток скачать файл делается с одного источника.</summary>
    public int MaxAttemptsPerSource { get; set; } = 3;

    /// <summary>Сколько раз можно повторить скачивание файла после неудачной проверки хэша.</summary>
    public int MaxIntegrityRetries { get; set; } = 3;

    /// <summary>Начальная пауза перед повторной попыткой (рост до <see cref="RetryMaxDelayMs"/>).</summary>
    public int RetryBaseDelayMs { get; set; } = 500;

    /// <summary>Наибольшая пауза перед повторной попыткой.</summary>
    public int RetryMaxDelayMs { get; set; } = 10_000;

    /// <summary>Таймаут установления соединения (c).</summary>
    public int ConnectTimeoutSeconds { get; set; } = 10;

    /// <summary>Таймаут ответа на запрос (c).</summary>
    public int RequestTimeoutSeconds { get; set; } = 30;

    /// <summary>Сколько секунд может пройти без получения ни одного байта при скачивании файла.</summary>
    public int ReadIdleTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Нужно ли считать адрес защищённым (https; http допустим только для loopback —
    /// <see cref="Uri.IsLoopback"/>).
    /// </summary>
    public static bool IsSecure(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps ||
        (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>
    /// Совпадает ли путь с одним из <see cref="PreserveLocalFiles"/> (точно, регистронезависимо,
    /// без учёта разделителей <c>\</c> ∕ <c>/</c>).
    /// </summary>
    public bool IsPreserved(string localPath)
    {
        // Skips normalizing the input when there is nothing to compare against.
        if (PreserveLocalFiles.Count == 0)
        {
            return false;
        }

        // Both sides are normalized the same way on every call. Duplicate entries in
        // PreserveLocalFiles make no difference.
        var normalized = NormalizeLocalPath(localPath);
        return PreserveLocalFiles.Any(p =>
            string.Equals(NormalizeLocalPath(p), normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Backslashes are replaced before trimming, so a leading "\" is also removed. For example, "
    /// \cfg\a.ini" becomes "cfg/a.ini".
    /// </summary>
    private static string NormalizeLocalPath(string path) =>
        path.Replace('\\', '/').Trim().TrimStart('/');

    /// <summary>
    /// Проверяет корректность настроек. Возвращает сообщения о проблемах
    /// (пустой список — всё в порядке).
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        // All problems are collected and returned together; a single bad field does not hide the
        // rest.
        var errors = new List<string>();

        // Адресный источник: https. Для локальной отладки допускается http только
        // к loopback-адресу.
        var manifestIsHttps = Uri.TryCreate(ManifestUrl, UriKind.Absolute, out var manifestUri) &&
                              IsSecure(manifestUri);

        // An empty or relative ManifestUrl fails TryCreate here, so it gets only the "not set"
        // error below, never this one.
        if (Uri.TryCreate(ManifestUrl, UriKind.Absolute, out _) && !IsSecure(manifestUri!))
        {
            errors.Add($"Адрес манифеста должен быть https: «{ManifestUrl}».");
        }

        if (string.IsNullOrWhiteSpace(ManifestUrl))
        {
            errors.Add("Не задан адрес манифеста (updater.json → manifestUrl).");
        }

        // No mirrors is accepted only when the manifest URL is https or loopback http. An empty or
        // unparseable manifest URL with no mirrors reports this error together with the manifest
        // errors.
        if (Mirrors.Count == 0 && !manifestIsHttps)
        {
            errors.Add("Не задано ни одного зеркала для скачивания клиента (updater.json → mirrors).");
        }

        foreach (var mirror in Mirrors)
        {
            // A mirror must be an absolute URL that passes IsSecure. Its Name is used only in the
            // message.
            if (!Uri.TryCreate(mirror.BaseUrl, UriKind.Absolute, out var uri) || !IsSecure(uri))
            {
                errors.Add($"Некорректный адрес зеркала «{mirror.Name}»: «{mirror.BaseUrl}» (нужен https).");
            }
        }

        if (!FileUrlTemplate.Contains("{path}", StringComparison.Ordinal))
        {
            errors.Add("Шаблон fileUrlTemplate должен содержать {path}.");
        }

        // The name must be a single path segment other than "." or "..", so the folder is always
        // one level below its parent.
        if (string.IsNullOrWhiteSpace(TempDirectoryName) ||
            TempDirectoryName.IndexOfAny(['/', '\\']) >= 0 ||
            TempDirectoryName is "." or "..")
        {
            errors.Add("Некорректное имя служебной папки tempDirectoryName.");
        }

        if (MaxParallelDownloads is < 1 or > 32)
        {
            errors.Add("maxParallelDownloads должно быть от 1 до 32.");
        }

        // Zero is accepted here, unlike maxParallelDownloads, whose minimum is 1.
        if (MaxParallelSmallDownloads is < 0 or > 64)
        {
            errors.Add("maxParallelSmallDownloads должно быть от 0 до 64.");
        }

        if (SmallFileThresholdBytes < 0)
        {
            errors.Add("smallFileThresholdBytes не может быть отрицательным.");
        }

        // This also checks MaxVerifyParallelism, whose default is 0 because it is declared without
        // an initializer.
        if (MaxVerifyParallelism is < 0 or > 64)
        {
            errors.Add("maxVerifyParallelism должно быть от 0 до 64.");
        }

        if (MaxAttemptsPerSource < 1)
        {
            errors.Add("maxAttemptsPerSource должно быть не меньше 1.");
        }

        if (MaxIntegrityRetries < 1)
        {
            errors.Add("maxIntegrityRetries должно быть не меньше 1.");
        }

        // A base of 0 is allowed. A negative max is also rejected because it must be at least the
        // base. For example, 500 and 10000 pass, but 500 and 400 fail.
        if (RetryBaseDelayMs < 0 || RetryMaxDelayMs < RetryBaseDelayMs)
        {
            errors.Add("Некорректные задержки повторных попыток (retryBaseDelayMs / retryMaxDelayMs).");
        }

        if (ConnectTimeoutSeconds < 1 || RequestTimeoutSeconds < 1 || ReadIdleTimeoutSeconds < 1)
        {
            errors.Add("Таймауты должны быть не меньше 1 секунды.");
        }

        return errors;
    }

    /// <summary>Параллельность проверки локальных файлов (от 0 до 64).</summary>
    public int MaxVerifyParallelism { get; set; }
}

/// <summary>Зеркало обновлений.</summary>
public sealed class MirrorOptions
{
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
}
