using VelvaLin.Shell.Models;
using VelvaLin.Updater.Manifest;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Причины ошибки установки/обновления клиента.
/// </summary>
public enum ClientErrorKind
{
    None,

    /// <summary>Не настроен SnapshotManifestUrl.</summary>
    NotConfigured,

    /// <summary>Любой сетевой сбой.</summary>
    Network,

    /// <summary>Проверка файлов не прошла.</summary>
    Verify,

    /// <summary>Ошибка загрузки.</summary>
    Download,

    /// <summary>Недостаточно места на локальном диске.</summary>
    DiskSpace,

    /// <summary>Нельзя устанавливать/обновлять клиент игры, пока игра запущена.</summary>
    GameRunning,

    Unexpected,
}

/// <summary>
/// Узел состояния клиента. Хранит состояние и публично раскрывает
/// неизменяемый <see cref="Snapshot"/>.
/// </summary>
public interface IClientService
{
    ClientSnapshot Snapshot { get; }

    /// <summary>Состояние изменилось.</summary>
    event EventHandler<ClientSnapshot>? SnapshotChanged;

    /// <summary>
    /// Короткое сообщение для пользователя (баннер/тост).
    /// </summary>
    event EventHandler<string>? Notification;

    /// <summary>
    /// Загружает начальное состояние клиента.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Действие главной кнопки.
    /// </summary>
    void Primary();

    /// <summary>"Проверка файлов" контекстного меню.</summary>
    void CheckFiles();

    /// <summary>Путь к игре изменен — переоценка состояния по новой папке.</summary>
    void GamePathChanged();

    /// <summary>
    /// Проверка наличия обновления клиента.
    /// </summary>
    Task<bool> CheckForUpdateAsync();

    /// <summary>Последний известный патч.</summary>
    PatchInfo? LatestPatch { get; }

    /// <summary>
    /// Фоновая проверка обновления клиента во время запущенной игры.
    /// </summary>
    Task<bool> CheckPatchWhilePlayingAsync();

    /// <summary>Останавливает работу сервиса.</summary>
    void Shutdown();

    /// <summary>Принудительно выставляет состояние клиента.</summary>
    void DebugSetState(ClientState state);
}
