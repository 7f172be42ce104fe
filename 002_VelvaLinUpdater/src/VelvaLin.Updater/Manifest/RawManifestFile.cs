namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Элемент перечня файлов со всеми хешами манифеста как есть.
/// </summary>
internal sealed record RawManifestFile
{
    /// <summary>
    /// Относительный путь.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Адрес загрузки файла (поле манифеста <c>url</c>); <c>null</c>, если не указан.
    /// </summary>
    public string? RemotePath { get; init; }

    /// <summary>
    /// Размер файла.
    /// </summary>
    public required long Size { get; init; }

    /// <summary>
    /// Основной хеш: поле <c>crc32</c>, а при его отсутствии — поле <c>hash</c>.
    /// </summary>
    public required string Hash { get; init; }

    /// <summary>
    /// Поле <c>hash</c> манифеста, если основным выбран <c>crc32</c>.
    /// </summary>
    public string? AlternateHash { get; init; }

    /// <summary>
    /// Размер в упакованном виде (поле манифеста <c>packedsize</c>).
    /// </summary>
    public long? PackedSize { get; init; }

    /// <summary>
    /// Сверять ли содержимое файла с хешем.
    /// </summary>
    public bool VerifyHash { get; init; } = true;

    /// <summary>
    /// Флаг быстрого обновления.
    /// </summary>
    public bool QuickUpdate { get; init; }
}
