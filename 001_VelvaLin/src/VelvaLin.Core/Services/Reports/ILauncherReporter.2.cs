using VelvaLin.Updater.Reports;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Отправка событий в лог (<c>POST /api/logs</c>, обязательно с <c>game_server</c>).
/// Фоновая доставка: сбой отправки не влияет на основной поток.
/// </summary>
public interface ILauncherReporter
{
    /// <summary>
    /// Фоновая отправка события в <c>POST /api/logs</c>.
    /// </summary>
    /// <param name="gameServer">Если не <c>null</c>, перезаписывает значение из настроек.</param>
    void Report(string eventName, string? gameServer = null);

    /// <summary>
    /// Событие из адаптивного слоя <see cref="LauncherEvent"/>.
    /// </summary>
    void Track(LauncherEvent e);

    /// <summary>Отправка обращения в поддержку (<c>POST /api/support/send</c>).</summary>
    Task<SupportSendResult> SendSupportAsync(byte[] body);
}
