namespace VelvaLin.Shell.Services;

/// <summary>
/// Загрузка и сохранение настроек шелла.
/// </summary>
public interface ISettingsStore
{
    ShellSettings Load();
    void Save(ShellSettings settings);
}
