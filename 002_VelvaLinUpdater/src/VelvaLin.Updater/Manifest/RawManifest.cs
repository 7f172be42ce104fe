namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Результат разбора манифеста со всеми хешами.
/// </summary>
internal sealed record RawManifest
{
    /// <summary>
    /// Версия манифеста; числовое значение хранится в виде текста.
    /// </summary>
    public string? Version { get; init; }

    /// <summary>
    /// Ветка сервера.
    /// </summary>
    public string? Branch { get; init; }

    /// <summary>
    /// Алгоритм хеширования, указанный в манифесте.
    /// </summary>
    public string? HashAlgorithm { get; init; }

    /// <summary>
    /// Зеркала сервера.
    /// </summary>
    public IReadOnlyList<string> Mirrors { get; init; } = [];

    /// <summary>
    /// Перечень файлов.
    /// </summary>
    public required IReadOnlyList<RawManifestFile> Files { get; init; }
}
