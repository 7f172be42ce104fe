using VelvaLin.Updater.Reports;

namespace VelvaLin.Core.Services.ConfigStore;

/// <summary>
/// Постоянные настройки лаунчера (<c>settings.json</c>). Значения по умолчанию — те, что
/// вызывающий код подставляет при отсутствии значения.
/// </summary>
public sealed class Settings
{
    /// <summary>Язык интерфейса: "ru" или "en".</summary>
    public string Language { get; set; } = "en";

    /// <summary>Язык клиента игры; <see langword="null"/> — как у интерфейса.</summary>
    public string? GameLanguage { get; set; }

    /// <summary>Язык, с которым запускается клиент игры: выбранный, иначе язык интерфейса; "ru" или "en".</summary>
    public string EffectiveGameLanguage() => (GameLanguage ?? Language) == "ru" ? "ru" : "en";

    /// <summary>Папка клиента игры; <see langword="null"/> — ещё не выбрана.</summary>
    public string? GameClientPath { get; set; }

    /// <summary>Ограничивать ли скорость скачивания.</summary>
    public bool SpeedLimitEnabled { get; set; }

    /// <summary>Предел скорости, МБ/с (1..100).</summary>
    public int SpeedLimitMBps { get; set; } = 20;

    /// <summary>Что делать лаунчеру после запуска игры: "keep", "close" или "minimize".</summary>
    public string AfterLaunchBehavior { get; set; } = "minimize";

    /// <summary>Мастер первого запуска пройден.</summary>
    public bool FirstRunCompleted { get; set; }

    /// <summary>Версия принятого согласия на отчёты; 0 — согласия нет.</summary>
    public int ConsentVersion { get; set; }

    /// <summary>Идентификатор установки, заводится при первом запуске.</summary>
    public string? InstallId { get; set; }

    /// <summary>ID скачивания из имени exe при первом запуске.</summary>
    public string? DownloadId { get; set; }

    /// <summary>Воронка первого запуска; <see langword="null"/> у установок, появившихся до неё.</summary>
    public FunnelState? Funnel { get; set; }
}
