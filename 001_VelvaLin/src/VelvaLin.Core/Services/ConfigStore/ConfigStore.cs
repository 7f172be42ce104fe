using VelvaLin.Updater.Options;
using VelvaLin.Updater.Storage;
using Serilog;

namespace VelvaLin.Core.Services.ConfigStore;

/// <summary>
/// Хранилище настроек лаунчера: <c>settings.json</c> в папке данных
/// (<see cref="UpdaterPaths.SettingsFile"/>), через <see cref="JsonSettingsSession{T}"/> апдейтера —
/// атомарная запись, битый файл откладывается в сторону, временные сбои чтения повторяются.
/// </summary>
public sealed class ConfigStore
{
    private readonly JsonSettingsSession<Settings> _session;
    private readonly object _lock = new();
    private bool _loaded;

    /// <summary>Настройки текущего пользователя.</summary>
    public static ConfigStore Instance { get; } = new(UpdaterPaths.Default().SettingsFile);

    internal ConfigStore(string filePath)
    {
        FilePath = filePath;
        _session = new JsonSettingsSession<Settings>(new JsonFileStore<Settings>(filePath));
    }

    /// <summary>Путь к файлу настроек.</summary>
    private string FilePath { get; }

    /// <summary>Текущие настройки; изменения сохраняет <see cref="Save"/>.</summary>
    public Settings Settings { get; private set; } = new();

    /// <summary>
    /// Читает настройки с диска; нет файла — значения по умолчанию. Повторный вызов после
    /// удачного чтения ничего не делает и не затирает изменения в памяти.
    /// </summary>
    public void Load()
    {
        lock (_lock)
        {
            if (_loaded) return;

            var loaded = _session.TryLoad(out var error);
            if (loaded is null)
            {
                Log.Warning(error, "Настройки: не удалось прочитать {Path} — пока значения по умолчанию", FilePath);
                return;
            }

            Settings = loaded;
            _loaded = true;
        }
    }

    /// <summary>Сохраняет настройки; сбой записи только логируется.</summary>
    public void Save()
    {
        lock (_lock)
        {
            if (!_session.TrySave(Settings, out var error))
                Log.Warning(error, "Настройки: не удалось сохранить {Path}", FilePath);
        }
    }
}
