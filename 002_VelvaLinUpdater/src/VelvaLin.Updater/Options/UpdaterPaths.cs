namespace VelvaLin.Updater.Options;

/// <summary>
/// Пути служебных файлов обновлятора. Корень — папка данных лаунчера
/// (по умолчанию <c>%AppData%\VelvaLin</c>).
///
/// Файлы обновлятора:
/// <list type="bullet">
/// <item><description><c>settings.json</c> — настройки;</description></item>
/// <item><description><c>state.json</c> — состояние установки;</description></item>
/// <item><description><c>verify-cache.json</c> — кэш проверки локальных файлов.</description></item>
/// </list>
/// </summary>
public sealed class UpdaterPaths
{
    public UpdaterPaths(string appDataDirectory)
    {
        // Whitespace-only names are rejected as well as null and empty; the folder is not required
        // to exist.
        if (string.IsNullOrWhiteSpace(appDataDirectory))
        {
            throw new ArgumentException("Не задана папка данных лаунчера.", nameof(appDataDirectory));
        }

        // The path is stored as given. A relative path is resolved against the current directory
        // only when the files are opened.
        AppDataDirectory = appDataDirectory;
    }

    /// <summary>Папка данных лаунчера.</summary>
    public string AppDataDirectory { get; }

    /// <summary>Настройки.</summary>
    public string SettingsFile => Path.Combine(AppDataDirectory, "settings.json");

    /// <summary>Состояние установки.</summary>
    public string StateFile => Path.Combine(AppDataDirectory, "state.json");

    /// <summary>Кэш проверки локальных файлов.</summary>
    public string VerificationCacheFile => Path.Combine(AppDataDirectory, "verify-cache.json");

    /// <summary>Пути служебных файлов в папке <c>%AppData%\VelvaLin</c>.</summary>
    public static UpdaterPaths Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelvaLin"));
}
