namespace VelvaLin.Game.Services;

/// <summary>Этап установки Visual C++ Redistributable.</summary>
public enum VcRedistStage
{
    /// <summary>Скачивается инсталлятор Visual C++ Redistributable.</summary>
    Downloading,

    /// <summary>Ожидает подтверждения UAC для установки.</summary>
    Confirming,

    /// <summary>Устанавливается компонент Visual C++.</summary>
    Installing
}

/// <summary>
/// Контракт сервиса запуска клиента Lineage 2.
/// </summary>
public interface IGameLauncher
{
    /// <summary>
    /// Запускает клиент Lineage 2.
    /// </summary>
    /// <param name="gameAccount">Игровой аккаунт.</param>
    /// <param name="ct">Токен отмены операции.</param>
    Task LaunchAsync(string gameAccount, CancellationToken ct = default);

    /// <summary>
    /// Запускает клиент Lineage 2 без аккаунта.
    /// </summary>
    /// <param name="ct">Токен отмены операции.</param>
    /// <param name="applyAfterLaunchBehavior">
    /// При <c>true</c> (по умолчанию) после создания процесса применяется
    /// поведение лаунчера после запуска.
    /// </param>
    Task LaunchClientAsync(CancellationToken ct = default, bool applyAfterLaunchBehavior = true);

    /// <summary>Возвращает <c>true</c>, если клиент игры запущен.</summary>
    bool IsClientRunning();

    /// <summary>
    /// <see cref="IsClientRunning()"/>, но проверяет клиент в указанной папке.
    /// </summary>
    bool IsClientRunning(string clientDirectory);
}
