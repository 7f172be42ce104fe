namespace VelvaLin.Shell.Models;

/// <summary>Поведение лаунчера после запуска игры.</summary>
public enum AfterLaunchAction
{
    Keep,
    MinimizeToTray,
    Close,
}

/// <summary>
/// Состояние клиента игры.
/// </summary>
public enum ClientState
{
    /// <summary>Клиент не установлен.</summary>
    NotInstalled,

    /// <summary>Доступен патч.</summary>
    Update,

    /// <summary>Идет скачивание.</summary>
    Downloading,

    /// <summary>Скачивание на паузе.</summary>
    Paused,

    /// <summary>Идет проверка файлов.</summary>
    Verifying,

    /// <summary>Клиент готов к запуску.</summary>
    Ready,

    /// <summary>Идет запуск клиента.</summary>
    Launching,

    /// <summary>Клиент игры запущен.</summary>
    Running,

    /// <summary>Ошибка установки.</summary>
    Error,
}

/// <summary>Вид загрузки.</summary>
public enum DownloadKind
{
    Install,
    Update,
}

/// <summary>Стиль первичной кнопки.</summary>
public enum PrimaryButtonStyle
{
    Gold,
    Neutral,
    Disabled,
    Running,
}

/// <summary>Вид полосы прогресса.</summary>
public enum ProgressBarKind
{
    Gold,
    Teal,
    Paused,
}

/// <summary>Состояние игрового сервера.</summary>
public enum ServerStatus
{
    Online,
    Maintenance,
    Offline,
}

/// <summary>Вкладки левого блока.</summary>
public enum ShellTab
{
    Home,
    About,
    Creators,
    NewPlayers,
    PatchNotes,
}

/// <summary>Тон строки статуса.</summary>
public enum StatusTone
{
    Gold,
    Mute,
    Teal,
    Green,
    Amber,
    Red,
}
