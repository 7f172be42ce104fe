namespace VelvaLin.Shell.Services;

/// <summary>
/// Управляет системными связями лаунчера: ярлыками и автозапуском.
/// </summary>
public interface ISystemIntegration
{
    bool DesktopShortcut { get; }
    bool StartMenuShortcut { get; }
    bool Autostart { get; }

    /// <summary>
    /// Применяет переключатели ярлыков и автозапуска.
    /// </summary>
    void Apply(bool desktopShortcut, bool startMenuShortcut, bool autostart);

    /// <summary>
    /// Обновляет пути, используемые для ярлыков и автозапуска.
    /// </summary>
    void RefreshPaths();
}
