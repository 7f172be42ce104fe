/*
 * Maps the core ConfigStore settings object to the shell's ShellSettings record and back. Load
 * reads the live core settings and normalises them: a missing path becomes empty, the language
 * becomes one of two values, and the speed limit is brought into range. Save copies every field
 * back onto the same object and then calls the core Save, so nothing is persisted until Save runs.
 */
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

/// <summary>Тонкий адаптер между ISettingsStore модели и существующим ConfigStore ядра.</summary>
public sealed class ConfigSettingsStore : ISettingsStore
{
    private readonly Core.Services.ConfigStore.ConfigStore _config;

    public ConfigSettingsStore(Core.Services.ConfigStore.ConfigStore config) => _config = config;

    public ShellSettings Load()
    {
        var s = _config.Settings;
        var gamePath = s.GameClientPath ?? string.Empty;
        // Any value other than "ru", including null, becomes "en".
        var language = s.Language == "ru" ? "ru" : "en";
        var gameLanguage = s.EffectiveGameLanguage();
        var limitEnabled = s.SpeedLimitEnabled;
        // Zero or a negative value falls back to 20 before clamping to 1..100, so 0 gives 20 and
        // 250 gives 100.
        var limit = Math.Clamp(s.SpeedLimitMBps <= 0 ? 20 : s.SpeedLimitMBps, 1, 100);
        // Unknown or null strings map to MinimizeToTray, and Save writes "minimize" for that
        // value.
        var after = s.AfterLaunchBehavior switch
        {
            "keep" => AfterLaunchAction.Keep,
            "close" => AfterLaunchAction.Close,
            _ => AfterLaunchAction.MinimizeToTray
        };
        return new ShellSettings(gamePath, language, gameLanguage, limitEnabled, limit, after,
            s.FirstRunCompleted, s.ConsentVersion);
    }

    public void Save(ShellSettings settings)
    {
        var s = _config.Settings;
        s.GameClientPath = settings.GamePath;
        s.Language = settings.Language;
        s.GameLanguage = settings.GameLanguage;
        s.SpeedLimitEnabled = settings.SpeedLimitEnabled;
        // Stored as given: the 1..100 range is applied only when Load reads it back.
        s.SpeedLimitMBps = settings.SpeedLimitMBps;
        s.AfterLaunchBehavior = settings.AfterLaunch switch
        {
            AfterLaunchAction.Keep => "keep",
            AfterLaunchAction.Close => "close",
            _ => "minimize"
        };
        s.FirstRunCompleted = settings.FirstRunCompleted;
        s.ConsentVersion = settings.ConsentVersion;
        _config.Save();
    }
}
