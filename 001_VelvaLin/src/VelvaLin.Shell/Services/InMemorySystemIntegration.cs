namespace VelvaLin.Shell.Services;

/// <summary>Заглушка без побочных эффектов: настройки хранятся только в памяти.</summary>
public sealed class InMemorySystemIntegration : ISystemIntegration
{
    public bool DesktopShortcut { get; private set; }

    public bool StartMenuShortcut { get; private set; }

    public bool Autostart { get; private set; }

    public void Apply(bool desktopShortcut, bool startMenuShortcut, bool autostart)
    {
        DesktopShortcut = desktopShortcut;
        StartMenuShortcut = startMenuShortcut;
        Autostart = autostart;
    }

    public void RefreshPaths()
    {
        // Ярлык держится по пути exe, которого у заглушки нет — нечего перевязывать.
    }
}
