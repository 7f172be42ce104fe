using VelvaLin.Core.Services.SelfUpdater;

namespace VelvaLin.Shell.ViewModels;

/// <summary>Самообновление лаунчера: проверка версии, установка обновления и перезапуск.</summary>
public sealed record LauncherUpdates(
    Func<Task<Version?>> Check,
    Func<IProgress<SelfUpdateProgress>, Task<bool>> Apply,
    Action Restart);
