using VelvaLin.Updater.Reports;

namespace VelvaLin.Core.Services.Reports;

/// <summary>Итог отправки обращения в поддержку: код заявки (если сервер его выдал) и доставлено ли.</summary>
public sealed record SupportSendResult(string? Code, bool Delivered);

/// <summary>
/// Отчёты на сервер лаунчера (подписанные POST на <c>api/launcher/*</c>, только с согласия игрока).
/// Фоновая доставка: сбой отправки не влияет на основной поток.
/// </summary>
public interface ILauncherReporter
{
    /// <summary>
    /// Фоновая отправка отчёта о запуске в <c>POST api/launcher/report</c>.
    /// </summary>
    /// <param name="gameServer">Если не <c>null</c>, перезаписывает значение из настроек.</param>
    void Report(string eventName, string? gameServer = null);

    /// <summary>
    /// Событие <see cref="LauncherEvent"/>: пишется в надёжную очередь и уходит пачками
    /// в <c>POST api/launcher/events</c>.
    /// </summary>
    void Track(LauncherEvent e);

    /// <summary>Отправка обращения в поддержку (<c>POST api/launcher/support</c>).</summary>
    Task<SupportSendResult> SendSupportAsync(byte[] body);
}

/// <summary>Отчёты выключены (нет адресов или ключа в api.json, демо-режим): ничего не отправляет.</summary>
public sealed class NullLauncherReporter : ILauncherReporter
{
    public void Report(string eventName, string? gameServer = null) { }
    public void Track(LauncherEvent e) { }
    public Task<SupportSendResult> SendSupportAsync(byte[] body) =>
        Task.FromResult(new SupportSendResult(null, false));
}
