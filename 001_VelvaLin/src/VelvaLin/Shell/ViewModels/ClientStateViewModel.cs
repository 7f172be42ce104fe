/*
 * Turns the launcher's raw client state into everything the status panel binds to: tone, icons,
 * title, detail text, progress figures and the three buttons. Raw values come in either through
 * the individual setters or all at once through Apply from a ClientSnapshot. Every change goes to
 * RaiseAll, which reports all properties as changed and re-queries the three commands. All
 * displayed values are computed on read from the fields, so nothing is cached and a language
 * switch needs only another RaiseAll. While IsReal is false, sizes, ETA and file counts come from
 * the demo constants and Progress rather than from snapshot counts.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;

namespace VelvaLin.Shell.ViewModels;

public sealed class ClientStateViewModel : ObservableObject
{
    /// <summary>
    /// The commands do no work themselves. Each one raises its matching event for the owner to
    /// handle, and its can-execute reads the matching Is*Enabled property, which is why RaiseAll
    /// must re-notify the commands after every state change.
    /// </summary>
    public ClientStateViewModel()
    {
        PrimaryCommand = new RelayCommand(() => PrimaryRequested?.Invoke(this, EventArgs.Empty), () => IsPrimaryEnabled);
        CheckFilesCommand = new RelayCommand(() => CheckFilesRequested?.Invoke(this, EventArgs.Empty), () => IsCheckFilesEnabled);
        OpenFolderCommand = new RelayCommand(() => OpenFolderRequested?.Invoke(this, EventArgs.Empty), () => IsOpenFolderEnabled);
        // Every localized string here is resolved on read through Loc.Instance, so a language
        // change needs only a full re-notification.
        Loc.Instance.LanguageChanged += (_, _) => RaiseAll();
    }

    // MARK: Состояние (сырьё, из которого выводится отображение/кнопки процесса)

    private ClientState _state = ClientState.Update;
    public ClientState State
    {
        get => _state;
        // Every setter follows this pattern: RaiseAll runs only when SetProperty reports a real
        // change. Most computed properties depend on several raw fields, so everything is notified
        // together.
        set { if (SetProperty(ref _state, value)) RaiseAll(); }
    }

    private DownloadKind _kind = DownloadKind.Update;
    public DownloadKind Kind
    {
        get => _kind;
        set { if (SetProperty(ref _kind, value)) RaiseAll(); }
    }

    private double _progress;
    /// <summary>0…1</summary>
    public double Progress
    {
        get => _progress;
        // The value is clamped before the comparison, so setting 1.5 stores 1, and nothing is
        // raised if Progress is already 1.
        set { if (SetProperty(ref _progress, Math.Clamp(value, 0, 1))) RaiseAll(); }
    }

    // Демо-численности, пока нет реальных источников.
    private const double DemoInstallGb = 38.5;
    private const double DemoUpdateGb = 1.2;
    private const int DemoTotalFiles = 39_880;

    private double _speedMBps = 34.2;
    public double SpeedMBps
    {
        get => _speedMBps;
        set { if (SetProperty(ref _speedMBps, value)) RaiseAll(); }
    }

    private TimeSpan _session;
    public TimeSpan SessionTime
    {
        get => _session;
        set { if (SetProperty(ref _session, value)) RaiseAll(); }
    }

    private string _gamePath = @"C:\Games\Light of Elcardia";
    public string GamePath
    {
        get => _gamePath;
        set { if (SetProperty(ref _gamePath, value)) RaiseAll(); }
    }

    private ServerStatus _serverStatus;
    public ServerStatus ServerStatus
    {
        get => _serverStatus;
        set { if (SetProperty(ref _serverStatus, value)) RaiseAll(); }
    }

    private string _serverName = string.Empty;
    public string ServerName
    {
        get => _serverName;
        set { if (SetProperty(ref _serverName, value)) RaiseAll(); }
    }

    /// <summary>Сообщение сервера рядом с «играть недоступно»; пустое — фоллбэк по причине.</summary>
    private LocalizedText? _serverMessage;
    public LocalizedText? ServerMessage
    {
        get => _serverMessage;
        set { if (SetProperty(ref _serverMessage, value)) RaiseAll(); }
    }

    private bool _isGuest = true;
    public bool IsGuest
    {
        get => _isGuest;
        set { if (SetProperty(ref _isGuest, value)) RaiseAll(); }
    }

    private bool _speedLimitEnabled;
    public bool SpeedLimitEnabled
    {
        get => _speedLimitEnabled;
        set { if (SetProperty(ref _speedLimitEnabled, value)) RaiseAll(); }
    }

    private int _speedLimitMBps = 20;
    public int SpeedLimitMBps
    {
        get => _speedLimitMBps;
        set { if (SetProperty(ref _speedLimitMBps, value)) RaiseAll(); }
    }

    // MARK: Доменное состояние — проецируется из снимка.

    public void Apply(ClientSnapshot s)
    {
        // Apply writes the backing fields directly rather than through the setters, so a whole
        // snapshot triggers one RaiseAll instead of one per field. GamePath, ServerStatus,
        // ServerName, ServerMessage, IsGuest and the speed-limit settings are not in the snapshot
        // and keep their current values.
        _state = s.State;
        _kind = s.Kind;
        // Clamped the same way as the Progress setter, keeping 0…1 for PercentText and the demo
        // calculations.
        _progress = Math.Clamp(s.Progress, 0, 1);
        _speedMBps = s.SpeedMBps;
        _session = s.Session;
        _isReal = s.IsReal;
        _bytesDone = s.BytesDone;
        _bytesTotal = s.BytesTotal;
        _filesDone = s.FilesDone;
        _filesTotal = s.FilesTotal;
        _requiredBytes = s.RequiredBytes;
        _pendingFiles = s.PendingFiles;
        _eta = s.Eta;
        _completedIn = s.CompletedIn;
        _completedBytes = s.CompletedBytes;
        _errorKind = s.ErrorKind;
        RaiseAll();
    }

    // Реальные численности прогресса — проецируются из снимка Apply. IsReal=true включает breakdown-режим.
    private bool _isReal;
    private long _bytesDone;
    private long _bytesTotal;
    private int _filesDone;
    private int _filesTotal;
    /// <summary>
    /// Null means unknown here: FormatSize renders a null size as "—", and a null _pendingFiles is
    /// shown as 0.
    /// </summary>
    private long? _requiredBytes;
    private int? _pendingFiles;
    private TimeSpan? _eta;
    private TimeSpan? _completedIn;
    private long? _completedBytes;
    private ClientErrorKind _errorKind;
    public bool IsReal => _isReal;

    public RelayCommand PrimaryCommand { get; }
    public RelayCommand CheckFilesCommand { get; }
    public RelayCommand OpenFolderCommand { get; }

    public event EventHandler? PrimaryRequested;
    public event EventHandler? CheckFilesRequested;
    public event EventHandler? OpenFolderRequested;

    // MARK: Вычисляемые

    private bool IsBlocked => State is ClientState.Ready or ClientState.Running && ServerStatus != ServerStatus.Online;
    /// <summary>
    /// Covers every state in which a download, check, launch or game session is in progress.
    /// </summary>
    public bool IsBusy => State is ClientState.Downloading or ClientState.Paused or ClientState.Verifying
                                                  or ClientState.Launching or ClientState.Running;

    /// <summary>
    /// IsBlocked is true only in Ready or Running while the server is not Online, because the `is`
    /// pattern binds before &amp;&amp;. A blocked Ready turns amber, and any state not listed,
    /// including Error, falls to red.
    /// </summary>
    public StatusTone Tone => State switch
    {
        ClientState.NotInstalled => StatusTone.Gold,
        ClientState.Update => StatusTone.Gold,
        ClientState.Downloading => StatusTone.Gold,
        ClientState.Paused => StatusTone.Mute,
        ClientState.Verifying => StatusTone.Teal,
        ClientState.Ready => IsBlocked ? StatusTone.Amber : StatusTone.Green,
        ClientState.Launching => StatusTone.Green,
        ClientState.Running => StatusTone.Green,
        _ => StatusTone.Red,
    };

    public string StatusIcon => State switch
    {
        ClientState.NotInstalled => "box",
        ClientState.Update => "down",
        ClientState.Downloading => "down",
        ClientState.Paused => "pause",
        ClientState.Verifying => "shield",
        ClientState.Ready => IsBlocked ? "alert" : "check",
        ClientState.Launching => "spin",
        ClientState.Running => "play",
        _ => "alert",
    };

    public bool StatusIconSpin => State == ClientState.Launching;

    /// <summary>
    /// Downloading is the only title that depends on Kind, choosing install or update wording.
    /// Unlisted states get the error title.
    /// </summary>
    public string Title => State switch
    {
        ClientState.Downloading => T(Kind == DownloadKind.Install ? "st_downloading_install" : "st_downloading_update"),
        ClientState.NotInstalled => T("st_notInstalled"),
        ClientState.Update => T("st_update"),
        ClientState.Paused => T("st_paused"),
        ClientState.Verifying => T("st_verifying"),
        ClientState.Ready => T("st_ready"),
        ClientState.Launching => T("st_launching"),
        ClientState.Running => T("st_running"),
        _ => T("st_error"),
    };

    /// <summary>
    /// In NotInstalled and Update, _isReal selects between the demo text and size-based text. A
    /// real NotInstalled with a blank path gets a path-less message. Pending files are grouped with
    /// ru-RU culture in both languages. A blocked Ready prefers the server message in the current
    /// language, then a maintenance or offline fallback. An unblocked real Ready with _completedIn
    /// shows the duration and size. Otherwise the key is chosen by real and guest. For guests,
    /// Running removes " · TordeTia" from the formatted text. Launching shows the server name, and
    /// the progress states show nothing.
    /// </summary>
    public string Detail => State switch
    {
        ClientState.NotInstalled => _isReal
            ? (string.IsNullOrWhiteSpace(_gamePath)
                ? T("d_notInstalledNoPath")
                : Loc.Instance.Format("d_notInstalledSize", ("size", FormatSize(_requiredBytes)), ("path", _gamePath)))
            : Loc.Instance.Format("d_notInstalled", ("path", _gamePath)),
        ClientState.Update => _isReal
            ? Loc.Instance.Format("d_updateSize", ("size", FormatSize(_requiredBytes)), ("n", (_pendingFiles ?? 0).ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))))
            : T("d_update"),
        ClientState.Ready => IsBlocked
            ? ServerMessage?.Get(Loc.Instance.Language)
                ?? T(ServerStatus == ServerStatus.Maintenance ? "d_blocked_maintenance" : "d_blocked_offline")
            : (_isReal && _completedIn is { } completedIn
                ? Loc.Instance.Format(Kind == DownloadKind.Install ? "d_installedIn" : "d_updatedIn",
                    ("t", Loc.Instance.Duration(completedIn)),
                    ("size", FormatSize(_completedBytes)))
                : T(!_isReal
                    ? (_isGuest ? "d_readyGuest" : "d_ready")
                    : (_isGuest ? "d_readyGuestReal" : "d_readyReal"))),
        ClientState.Running => Loc.Instance.Format("d_running",
            ("t", FormatSession(_session))).Replace(" · TordeTia", _isGuest ? string.Empty : " · TordeTia", StringComparison.Ordinal),
        ClientState.Error => ErrorDetail,
        ClientState.Launching => _serverName,
        _ => string.Empty,
    };

    /// <summary>
    /// DiskSpace reuses _requiredBytes as the size needed. An unlisted kind gets the generic error
    /// text.
    /// </summary>
    private string ErrorDetail => _errorKind switch
    {
        ClientErrorKind.NotConfigured => T("d_notConfigured"),
        ClientErrorKind.Verify => T("d_errorVerify"),
        ClientErrorKind.Download => T("d_errorDownload"),
        ClientErrorKind.DiskSpace => Loc.Instance.Format("d_errorDiskSpace", ("size", FormatSize(_requiredBytes))),
        ClientErrorKind.GameRunning => T("d_errorGameRunning"),
        ClientErrorKind.Unexpected => T("d_errorUnexpected"),
        _ => T("d_error"),
    };

    public bool IsDetailError => State == ClientState.Error;
    /// <summary>
    /// Uses the same condition as the amber tone and the disabled primary button.
    /// </summary>
    public bool IsDetailWarning => IsBlocked;

    /// <summary>
    /// Downloading is not matched in ProgressBarKind below, so it falls to the gold default.
    /// </summary>
    public bool ShowProgress => State is ClientState.Downloading or ClientState.Paused or ClientState.Verifying;

    public ProgressBarKind ProgressBarKind => State switch
    {
        ClientState.Paused => ProgressBarKind.Paused,
        ClientState.Verifying => ProgressBarKind.Teal,
        _ => ProgressBarKind.Gold,
    };

    /// <summary>
    /// Rounds down to one decimal rather than to the nearest, so the bar never reads 100.0% before
    /// Progress reaches 1. For example, 0.12345 → 123.45 → 123 → "12.3%", and 0.9999 → "99.9%".
    /// Invariant culture keeps the dot in both languages.
    /// </summary>
    public string PercentText => (Math.Floor(_progress * 1000) / 10).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    public bool IsVerifying => State == ClientState.Verifying;
    public bool IsPaused => State == ClientState.Paused;

    /// <summary>
    /// In real mode with a known file total, it shows the done and total size plus file counts,
    /// switching to a count-only key when the byte total is 0. Done bytes are capped at the total.
    /// Until files are known, a generic checking text shows. In demo mode the count is scaled from
    /// Progress: 0.5 × 39 880 = 19 940.
    /// </summary>
    public string VerifyMeta => _isReal
        ? (_filesTotal > 0
            ? Loc.Instance.Format(_bytesTotal > 0 ? "d_verifyingRealBytes" : "d_verifyingReal",
                ("done", FormatSize(Math.Min(_bytesDone, _bytesTotal))),
                ("size", FormatSize(_bytesTotal)),
                ("n", _filesDone.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))),
                ("total", _filesTotal.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))))
            : T("d_checking"))
        : Loc.Instance.Format("d_verifying", ("n", ((int)Math.Floor(DemoTotalFiles * _progress)).ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))));

    /// <summary>
    /// Used only by the demo figures, which ignore snapshot byte counts.
    /// </summary>
    private double TotalGb => Kind == DownloadKind.Install ? DemoInstallGb : DemoUpdateGb;
    /// <summary>
    /// Real figures pass the total as the scale so that done and total share one unit. For example,
    /// 512 MiB of 2 GiB shows "0.50 GB" of "2.00 GB".
    /// </summary>
    public string MetaDone => _isReal ? FormatProgress(_bytesDone, _bytesTotal) : FormatGb(TotalGb * _progress);
    public string MetaTotal => _isReal ? FormatProgress(_bytesTotal, _bytesTotal) : FormatGb(TotalGb);
    public string MetaSpeed => _speedMBps.ToString("0.0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Real mode uses the snapshot ETA. Demo mode estimates the remaining GB × 1024 / MB/s, and a
    /// zero speed gives 0. For example, an install at progress 0 and 34.2 MB/s gives 38.5 × 1024 /
    /// 34.2 ≈ 1152.7 → 1153 s → "19m 13s".
    /// </summary>
    public string MetaEta
    {
        get
        {
            // This guard is what makes the `_eta!.Value` below valid in real mode.
            if (_isReal && _eta is null)
                return "—";

            var done = TotalGb * _progress;
            var eta = _isReal
                ? (int)Math.Max(0, Math.Round(_eta!.Value.TotalSeconds))
                : (_speedMBps > 0 ? (int)Math.Max(0, Math.Round((TotalGb - done) * 1024 / _speedMBps)) : 0);
            // Under a minute, only seconds are printed. From an hour up, seconds are dropped, so
            // 3725 s becomes "1h 2m".
            return eta < 3600
                ? (eta < 60 ? $"{eta}s" : $"{eta / 60}m {eta % 60}s")
                : $"{eta / 3600}h {eta % 3600 / 60}m";
        }
    }
    public string MetaLeftLabel => T("left");
    public string MetaPausedLabel => T("paused");

    /// <summary>
    /// The limit badge appears only during an active download, not while paused.
    /// </summary>
    public bool ShowSpeedLimit => SpeedLimitEnabled && State == ClientState.Downloading;
    public string SpeedLimitText => $"≤ {SpeedLimitMBps} MB/s";

    /// <summary>
    /// A blocked Ready reads as unavailable. A blocked Running reads as already running, and an
    /// unblocked Running uses b_playAnother. Error and any unlisted state become retry.
    /// </summary>
    public string PrimaryLabel => State switch
    {
        ClientState.NotInstalled => T("b_install"),
        ClientState.Update => T("b_update"),
        ClientState.Downloading => T("b_pause"),
        ClientState.Paused => T("b_resume"),
        ClientState.Verifying => T("b_verifying"),
        ClientState.Ready => IsBlocked ? T("b_unavailable") : T("b_play"),
        ClientState.Launching => T("b_launching"),
        ClientState.Running => IsBlocked ? T("b_running") : T("b_playAnother"),
        _ => T("b_retry"),
    };

    public string PrimaryIcon => State switch
    {
        ClientState.NotInstalled or ClientState.Update => "down",
        ClientState.Downloading => "pause",
        ClientState.Paused => "play",
        ClientState.Verifying or ClientState.Launching => "spin",
        ClientState.Ready => IsBlocked ? "alert" : "play",
        ClientState.Running => IsBlocked ? "check" : "play",
        _ => "retry",
    };

    /// <summary>
    /// Compared by string, so every state whose icon maps to "play" gets the larger size.
    /// </summary>
    public double PrimaryIconSize => PrimaryIcon == "play" ? 20 : 19;
    public bool PrimaryIconSpin => State == ClientState.Verifying || State == ClientState.Launching;

    /// <summary>
    /// Error, NotInstalled and Update fall to Gold. Running is Gold only while the server is
    /// Online.
    /// </summary>
    public PrimaryButtonStyle PrimaryStyle => State switch
    {
        ClientState.Downloading or ClientState.Paused => PrimaryButtonStyle.Neutral,
        ClientState.Verifying or ClientState.Launching => PrimaryButtonStyle.Disabled,
        ClientState.Ready when IsBlocked => PrimaryButtonStyle.Disabled,
        ClientState.Running => IsBlocked ? PrimaryButtonStyle.Disabled : PrimaryButtonStyle.Gold,
        _ => PrimaryButtonStyle.Gold,
    };

    /// <summary>
    /// Derived from the style, so a state drawn as Disabled can never execute PrimaryCommand.
    /// </summary>
    public bool IsPrimaryEnabled => PrimaryStyle is PrimaryButtonStyle.Gold or PrimaryButtonStyle.Neutral;

    /// <summary>
    /// Allowed only while idle: a pending update, ready, or after an error.
    /// </summary>
    public bool IsCheckFilesEnabled => State is ClientState.Update or ClientState.Ready or ClientState.Error;

    /// <summary>
    /// Allowed in every state except NotInstalled, including during a download.
    /// </summary>
    public bool IsOpenFolderEnabled => State != ClientState.NotInstalled;

    // MARK: Вспомогательные

    private static string T(string key) => Loc.Instance.Get(key);
    /// <summary>
    /// Always two decimals. Russian swaps the point for a comma and its own unit word, so 1.2
    /// becomes "1,20 ГБ".
    /// </summary>
    private static string FormatGb(double gb) =>
        Loc.Instance.IsRussian ? gb.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + " ГБ" : gb.ToString("0.00", CultureInfo.InvariantCulture) + " GB";

    /// <summary>
    /// The thresholds below are 1024-based, so the "GB" shown is really GiB.
    /// </summary>
    private const double GiB = 1024 * 1024 * 1024;
    private const double MiB = 1024 * 1024;
    private const double KiB = 1024;

    /// <summary>Единицы вычисляются по фактическому объёму: в МБ не маскируем гигабайтные patch/install.</summary>
    private static string FormatSize(long? bytes)
    {
        // The unit follows the value itself. For example, 1 610 612 736 bytes is "1.5 GB", and 5
        // 000 000 bytes (4.77 MiB) is "5 MB". Below 1 MiB the KB figure is at least 1, so 0 bytes
        // reads "1 KB". Math.Round rounds halves to even, so exactly 2.5 MiB gives "2 MB".
        if (bytes is not { } value)
            return "—";
        if (value >= GiB)
            return WithUnit((value / GiB).ToString("0.0", CultureInfo.InvariantCulture), "ГБ", "GB");
        if (value >= MiB)
            return WithUnit(Math.Round(value / MiB).ToString(CultureInfo.InvariantCulture), "МБ", "MB");
        return WithUnit(Math.Max(1, Math.Round(value / KiB)).ToString(CultureInfo.InvariantCulture), "КБ", "KB");
    }

    private static string FormatProgress(long bytes, long total)
    {
        // Negative byte counts show as 0. The unit is chosen by the total rather than by the
        // bytes, so the done and total figures line up.
        bytes = Math.Max(0, bytes);
        if (total >= GiB)
            return WithUnit((bytes / GiB).ToString("0.00", CultureInfo.InvariantCulture), "ГБ", "GB");
        if (total >= MiB)
            return WithUnit((bytes / MiB).ToString("0.0", CultureInfo.InvariantCulture), "МБ", "MB");
        return WithUnit(Math.Round(bytes / KiB).ToString(CultureInfo.InvariantCulture), "КБ", "KB");
    }

    /// <summary>
    /// Numbers are always formatted invariantly; only the decimal separator and the unit word
    /// change with language.
    /// </summary>
    private static string WithUnit(string number, string ru, string en)
        => Loc.Instance.IsRussian ? number.Replace('.', ',') + " " + ru : number + " " + en;
    /// <summary>
    /// Minutes are total minutes, not wrapped at 60, so 1 h 5 min 7 s prints "65:07".
    /// </summary>
    private static string FormatSession(TimeSpan t) => $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";

    private void RaiseAll()
    {
        // An empty property name tells binding listeners that every property changed. The
        // commands' can-execute is not a bound property, so it is refreshed separately.
        OnPropertyChanged(string.Empty);
        PrimaryCommand.NotifyCanExecuteChanged();
        CheckFilesCommand.NotifyCanExecuteChanged();
        OpenFolderCommand.NotifyCanExecuteChanged();
    }
}
