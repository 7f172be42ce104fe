using VelvaLin.Updater.Reports;

namespace VelvaLin.Core.Services.Reports;

public sealed record SupportSendResult(string? Code, bool Delivered);

public interface ILauncherReporter
{
    void Report(string eventName, string? gameServer = null);
    void Track(LauncherEvent e);
    Task<SupportSendResult> SendSupportAsync(byte[] body);
}

public sealed class NullLauncherReporter : ILauncherReporter
{
    public void Report(string eventName, string? gameServer = null) { }
    public void Track(LauncherEvent e) { }
    public Task<SupportSendResult> SendSupportAsync(byte[] body) =>
        Task.FromResult(new SupportSendResult(null, false));
}
