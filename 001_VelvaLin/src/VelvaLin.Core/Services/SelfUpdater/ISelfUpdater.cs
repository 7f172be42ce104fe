namespace VelvaLin.Core.Services.SelfUpdater;

/// <summary>
/// Самообновление лаунчера.
/// </summary>
public interface ISelfUpdater
{
    /// <summary>
    /// Проверяет наличие обновления и применяет его.
    /// </summary>
    /// <returns>
    /// <c>true</c> — обновление применено и приложение должно перезапуститься;
    /// <c>false</c> — обновления нет, ошибка или обновление пропущено.
    /// </returns>
    Task<bool> CheckAndApplyAsync(
        IProgress<SelfUpdateProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Только проверка без установки: <c>null</c> — обновлений нет или канал недоступен.
    /// </summary>
    Task<Version?> CheckAsync(CancellationToken ct = default);

    /// <summary>
    /// Уборка после обновления.
    /// </summary>
    void CleanupAfterUpdate();
}
