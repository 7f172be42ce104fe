/*
 * Drives the launcher's main window. The constructor loads stored settings, builds the client
 * service from them (or a mock in demo mode), and wires service events, child models and commands
 * together. Service events are marshalled to the UI thread by Dispatch. OnSnapshot compares each
 * snapshot with _lastSnapshot to react to transitions: game started, game closed, install
 * finished, autostart update. OnPrimaryRequested routes through settings and the consent overlay
 * before calling the service. A timer that exists only in working mode runs background patch and
 * launcher checks. Sign-in, TOTP, restore and sign-out all end in OnSignedIn or reset the
 * signed-in state.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvaLin.Auth.Exceptions;
using VelvaLin.Auth.Models;
using VelvaLin.Auth.Services;
using VelvaLin.Core.Services;
using VelvaLin.Core.Services.ApiClient;
using VelvaLin.Core.Services.Content;
using VelvaLin.Core.Services.Reports;
using VelvaLin.Core.Services.SelfUpdater;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.Services;
using VelvaLin.Updater.Reports;
using Serilog;

namespace VelvaLin.Shell.ViewModels;

/// <summary>Страница шелла. <see cref="ShellPage.Article"/> — внутренняя, не в диапазоне <see cref="ShellTab"/>.</summary>
public enum ShellPage
{
    /// <summary>
    /// The first five members must stay in ShellTab's order, because OpenTab and BackCommand
    /// convert between the two enums by numeric cast.
    /// </summary>
    Home,
    About,
    Creators,
    NewPlayers,
    PatchNotes,
    /// <summary>
    /// Value 5 has no ShellTab counterpart. Leaving an article therefore goes back to CurrentTab
    /// rather than casting the page.
    /// </summary>
    Article,
}

/// <summary>
/// Главное окно лаунчера: собирает дочерние модели (настройки, новости, серверы, состояние
/// клиента), связывает их с сервисом клиента и держит страницы, тосты, наложения согласия и
/// первого запуска, ссылки, самообновление лаунчера, поддержку, вход в аккаунт и действие
/// после запуска игры.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    /// <summary>Период фоновых проверок: обновление клиента, патч во время игры, новая версия лаунчера.</summary>
    private static readonly TimeSpan BackgroundCheckInterval = TimeSpan.FromMinutes(15);

    /// <summary>Потолок ожидания контента, догружаемого после открытия окна.</summary>
    private static readonly TimeSpan ContentFetchTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The fields below are set once in the constructor and never reassigned.
    /// </summary>
    private readonly ExternalLinks _links;
    private readonly ISettingsStore _settingsStore;
    private readonly ISystemIntegration _system;
    private readonly ILauncherReporter _reporter;
    private readonly FirstRunFunnel _funnel;
    /// <summary>
    /// This field and the next two are null in demo mode. Each method that uses one returns early
    /// when it is null.
    /// </summary>
    private readonly LauncherContentClient? _content;
    private readonly LauncherUpdates? _launcherUpdates;
    private readonly SupportService? _support;
    private readonly IClientService _client;
    /// <summary>
    /// Null in demo mode, so Shutdown stops the timer with a null-conditional call.
    /// </summary>
    private readonly DispatcherTimer? _backgroundTimer;

    /// <summary>
    /// Mirrors of the stored settings. SaveSettings writes both back together with the settings
    /// model.
    /// </summary>
    private bool _firstRunCompleted;
    private int _consentVersion;
    /// <summary>
    /// The last applied snapshot. OnSnapshot uses it as the previous state, and the main button,
    /// background checks and ShowSupport read it.
    /// </summary>
    private ClientSnapshot _lastSnapshot;
    /// <summary>
    /// Set only when the launcher was started by autostart. It is cleared by the first snapshot
    /// that is neither verifying nor downloading.
    /// </summary>
    private bool _autoUpdatePending;
    /// <summary>
    /// Issued by the server through TotpRequiredException. ConfirmTotpAsync needs it, and success
    /// or cancel clears it.
    /// </summary>
    private string? _challengeId;
    /// <summary>
    /// Makes Shutdown run once and lets background ticks that are already queued exit early.
    /// </summary>
    private bool _shutDown;

    /// <summary>Демо-режим (<c>--demo</c>): весь шелл поверх заглушек, без сети и без <see cref="AppServices"/>.</summary>
    public ShellViewModel(ExternalLinks links)
        : this(
            links,
            new InMemorySettingsStore(),
            null,
            new InMemorySystemIntegration(),
            new NullLauncherReporter(),
            launchedByAutoStart: false,
            FirstRunFunnel.Disabled,
            content: null,
            contentLoaded: null,
            launcherUpdates: null,
            support: null,
            isDemo: true)
    {
    }

    /// <summary>Рабочий режим: клиент игры через <paramref name="clientFactory"/> (апдейтер и запуск игры).</summary>
    /// <param name="clientFactory">
    /// Получает живую модель настроек: сервис клиента читает из неё путь к игре и ограничение
    /// скорости при каждом обращении, поэтому сохранённые настройки действуют сразу.
    /// </param>
    public ShellViewModel(
        ExternalLinks links,
        ISettingsStore settingsStore,
        Func<SettingsViewModel, IClientService> clientFactory,
        ISystemIntegration system,
        ILauncherReporter reporter,
        bool launchedByAutoStart,
        FirstRunFunnel funnel,
        LauncherContentClient content,
        LauncherContent? contentLoaded,
        LauncherUpdates launcherUpdates,
        SupportService support)
        : this(links, settingsStore, clientFactory, system, reporter, launchedByAutoStart, funnel,
            content, contentLoaded, launcherUpdates, support, isDemo: false)
    {
    }

    /// <summary>
    /// Initialization order matters here: settings load before the client service is built, and the
    /// snapshot is seeded before events are subscribed.
    /// </summary>
    private ShellViewModel(
        ExternalLinks links,
        ISettingsStore settingsStore,
        Func<SettingsViewModel, IClientService>? clientFactory,
        ISystemIntegration system,
        ILauncherReporter reporter,
        bool launchedByAutoStart,
        FirstRunFunnel funnel,
        LauncherContentClient? content,
        LauncherContent? contentLoaded,
        LauncherUpdates? launcherUpdates,
        SupportService? support,
        bool isDemo)
    {
        _links = links;
        _settingsStore = settingsStore;
        _system = system;
        _reporter = reporter;
        _funnel = funnel;
        _content = content;
        _launcherUpdates = launcherUpdates;
        _support = support;
        IsDemo = isDemo;

        Settings = new SettingsViewModel();
        Client = new ClientStateViewModel();
        // Working mode starts with no news; content fills it later.
        News = new NewsViewModel(isDemo ? MockData.News : []);
        // The server list always comes from MockData. Content later updates only entries whose Id
        // matches.
        Servers = new ObservableCollection<ServerViewModel>(MockData.Servers.Select(s => new ServerViewModel(s)));
        // Selects the first server directly through the field, skipping the setter's
        // UpdateClientServer; that runs later in the constructor. The selection is null if the
        // list is empty.
        _selectedServer = Servers.FirstOrDefault();

        OpenTabCommand = new RelayCommand<object?>(OpenTab);
        OpenArticleCommand = new RelayCommand<object?>(OpenArticle);
        // Casts the current tab to a page, which relies on the shared numbering of ShellTab and
        // ShellPage.
        BackCommand = new RelayCommand(() => CurrentPage = (ShellPage)CurrentTab);
        SelectServerCommand = new RelayCommand<ServerViewModel>(s => { if (s != null) SelectedServer = s; });
        OpenSettingsCommand = new RelayCommand(OpenSettings);
        ConsentAcceptCommand = new RelayCommand(AcceptConsent);
        ConsentCancelCommand = new RelayCommand(() => IsConsentOpen = false);
        FirstRunDoneCommand = new RelayCommand(() => CompleteFirstRun("first_run_done"));
        FirstRunSkipCommand = new RelayCommand(() => CompleteFirstRun("first_run_skipped"));
        OpenLinkCommand = new RelayCommand<string>(key => OpenLink(key));
        // Can-execute predicates read properties whose setters call NotifyCanExecuteChanged, so
        // buttons enable and disable themselves without extra wiring.
        ContactSupportCommand = new AsyncRelayCommand(ContactSupportAsync, () => ShowSupport && !IsSupportBusy);
        LauncherUpdateCommand = new AsyncRelayCommand(ApplyLauncherUpdateAsync, () => IsLauncherUpdateAvailable && !IsLauncherUpdating);
        DismissLauncherUpdateCommand = new RelayCommand(() => IsLauncherUpdateAvailable = false);
        SetLanguageCommand = new RelayCommand<string>(SetLanguage);
        SignInCommand = new AsyncRelayCommand(SignInAsync, () => CanSignIn && !IsSigningIn);
        // Also needs IsTotpStep, so it stays disabled until a login has asked for a code.
        ConfirmTotpCommand = new AsyncRelayCommand(ConfirmTotpAsync, () => CanSignIn && IsTotpStep && !IsSigningIn);
        CancelTotpCommand = new RelayCommand(CancelTotp);
        SignOutCommand = new AsyncRelayCommand(SignOutAsync, () => IsSignedIn && !IsSigningIn);
        DebugSetStateCommand = new RelayCommand<object?>(DebugSetState);

        // Настройки: из хранилища в модель, копии — в состояние клиента, язык — в таблицу строк.
        var s = settingsStore.Load();
        // First-run and consent state live only in these fields and are persisted through
        // SaveSettings.
        _firstRunCompleted = s.FirstRunCompleted;
        _consentVersion = s.ConsentVersion;
        Settings.Apply(s.GamePath, s.Language, s.GameLanguage, s.SpeedLimitEnabled, s.SpeedLimitMBps, s.AfterLaunch);
        // Paths are refreshed before the three shortcut and autostart flags are read, so the panel
        // shows the current system state.
        system.RefreshPaths();
        Settings.ApplyIntegration(system.DesktopShortcut, system.StartMenuShortcut, system.Autostart);
        CopySettingsToClient();
        // Set before the LanguageChanged subscription below, so this initial assignment does not
        // run OnLanguageChanged.
        Loc.Instance.Language = Settings.Language;
        Settings.Saved += OnSettingsSaved;
        Settings.Closed += (_, _) => IsSettingsOpen = false;
        Loc.Instance.LanguageChanged += (_, _) => OnLanguageChanged();

        // Сервис клиента — после Settings.Apply: фабрика читает уже загруженные настройки.
        _client = clientFactory is null
            ? new MockClientService(() => (Settings.SpeedLimitEnabled, Settings.SpeedLimitMBps, Settings.AfterLaunch))
            : clientFactory(Settings);
        // Seeds the previous state, so the first SnapshotChanged event already has something to
        // compare against.
        _lastSnapshot = _client.Snapshot;
        // Service events may arrive on any thread. Dispatch moves the handling onto the UI thread
        // before models change.
        _client.SnapshotChanged += (_, snapshot) => Dispatch(() => OnSnapshot(snapshot));
        _client.Notification += (_, text) => Dispatch(() => ShowToast(text));
        Client.PrimaryRequested += (_, _) => OnPrimaryRequested();
        Client.CheckFilesRequested += (_, _) => _client.CheckFiles();
        // All three child-model requests are handled here, not in ClientStateViewModel itself.
        Client.OpenFolderRequested += (_, _) => OpenGameFolder();

        // The first-run overlay stays open on every start until CompleteFirstRun has saved the
        // flag.
        IsFirstRunOpen = !_firstRunCompleted;
        _autoUpdatePending = launchedByAutoStart;

        // Контент: уже загруженный заставкой или догружаемый в фоне.
        if (contentLoaded is not null)
        {
            // Content the splash screen already loaded is applied at once, with no network call.
            ApplyContent(contentLoaded);
        }
        else if (content is { IsConfigured: true })
        {
            // Заставка не дождалась сервера: сначала сохранённая копия, свежий контент догружается в фоне.
            if (content.LoadCached() is { } cached)
            {
                // The cached copy is shown first so that the news and statuses are not empty while
                // the fetch runs.
                ApplyContent(cached);
            }

            // Fire-and-forget: FetchContentAsync catches and logs every exception itself.
            _ = FetchContentAsync(content);
        }

        // Runs after content, so the client sees the selected server's latest status.
        UpdateClientServer();
        // Fire-and-forget with its own catch. A failed initialization leaves the seeded snapshot
        // in place.
        _ = InitializeClientAsync();

        if (!isDemo)
        {
            // Restore and the background timer exist only in working mode, because both depend on
            // AppServices and the network.
            _ = RestoreSignInAsync();
            _backgroundTimer = new DispatcherTimer { Interval = BackgroundCheckInterval };
            // A tick does not wait for the previous check, so a slow check can overlap the next
            // one.
            _backgroundTimer.Tick += (_, _) => _ = BackgroundCheckAsync();
            _backgroundTimer.Start();
        }
    }

    // -------------------- дочерние модели --------------------

    public bool IsDemo { get; }

    public ClientStateViewModel Client { get; }

    public SettingsViewModel Settings { get; }

    public NewsViewModel News { get; }

    public ObservableCollection<ServerViewModel> Servers { get; }

    private ServerViewModel? _selectedServer;

    public ServerViewModel? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // UpdateClientServer runs only when the selection actually changes.
            if (SetProperty(ref _selectedServer, value))
            {
                UpdateClientServer();
            }
        }
    }

    public IRelayCommand<ServerViewModel> SelectServerCommand { get; }

    // -------------------- страницы --------------------

    private ShellPage _currentPage = ShellPage.Home;

    public ShellPage CurrentPage
    {
        get => _currentPage;
        private set => SetProperty(ref _currentPage, value);
    }

    private ShellTab _currentTab = ShellTab.Home;

    public ShellTab CurrentTab
    {
        get => _currentTab;
        private set => SetProperty(ref _currentTab, value);
    }

    private NewsItemViewModel? _article;

    public NewsItemViewModel? Article
    {
        get => _article;
        private set => SetProperty(ref _article, value);
    }

    public IRelayCommand<object?> OpenTabCommand { get; }

    public IRelayCommand<object?> OpenArticleCommand { get; }

    public IRelayCommand BackCommand { get; }

    /// <summary>Адрес страницы «О проекте» (сайт из links.json).</summary>
    public string? AboutUrl => Embeddable(_links.Get(ExternalLinks.Website));

    /// <summary>Адрес страницы «Новичкам» (вики из links.json).</summary>
    public string? NewPlayersUrl => Embeddable(_links.Get(ExternalLinks.Wiki));

    /// <summary>
    /// Встроенная страница открывает только https; иного адреса нет — и вместо пустой страницы
    /// показывается текстовая, со ссылкой во внешний браузер.
    /// </summary>
    private static string? Embeddable(string? url) =>
        url is not null && Controls.LauncherWebPage.IsHttps(url) ? url : null;

    /// <summary>
    /// Accepts either a ShellTab value or its name, case-insensitively; for example "patchnotes"
    /// opens PatchNotes. Any other parameter is ignored.
    /// </summary>
    private void OpenTab(object? parameter)
    {
        ShellTab? tab = parameter switch
        {
            ShellTab t => t,
            string name when Enum.TryParse<ShellTab>(name, ignoreCase: true, out var parsed) => parsed,
            _ => null,
        };
        if (tab is not { } value)
        {
            return;
        }

        CurrentTab = value;
        CurrentPage = (ShellPage)value;
        // Any navigation also closes the settings panel.
        IsSettingsOpen = false;
    }

    /// <summary>
    /// A string parameter is treated as a news id. An unknown id resolves to null and leaves the
    /// page unchanged.
    /// </summary>
    private void OpenArticle(object? parameter)
    {
        var article = parameter switch
        {
            NewsItemViewModel item => item,
            string id => News.Find(id),
            _ => null,
        };
        if (article is null)
        {
            return;
        }

        Article = article;
        CurrentPage = ShellPage.Article;
        IsSettingsOpen = false;
    }

    // -------------------- настройки --------------------

    private bool _isSettingsOpen;

    public bool IsSettingsOpen
    {
        get => _isSettingsOpen;
        private set => SetProperty(ref _isSettingsOpen, value);
    }

    public IRelayCommand OpenSettingsCommand { get; }

    private void OpenSettings()
    {
        // Resets the draft first, so edits abandoned last time do not reappear.
        Settings.ResetDraft();
        IsSettingsOpen = true;
    }

    /// <summary>Сохранение настроек: ярлыки и автозапуск, хранилище, язык, копии в состоянии клиента.</summary>
    private void OnSettingsSaved(object? sender, EventArgs e)
    {
        // Compared before CopySettingsToClient, while Client.GamePath still holds the old path.
        // Case is ignored, so a change in letter case alone is not a change.
        var pathChanged = !string.Equals(Client.GamePath, Settings.GamePath, StringComparison.OrdinalIgnoreCase);
        _system.Apply(Settings.DesktopShortcut, Settings.StartMenuShortcut, Settings.Autostart);
        // Reads the flags back from the integration after Apply, so the panel shows what was
        // actually applied rather than what was requested.
        Settings.ApplyIntegration(_system.DesktopShortcut, _system.StartMenuShortcut, _system.Autostart);
        SaveSettings();
        Loc.Instance.Language = Settings.Language;
        CopySettingsToClient();
        IsSettingsOpen = false;
        Log.Information("Настройки сохранены: папка {Path}, язык {Lang}, ограничение {Limit}",
            Settings.GamePath, Settings.Language, Settings.SpeedLimitEnabled ? Settings.SpeedLimitMBps + " МБ/с" : "нет");
        if (pathChanged)
        {
            // Runs after the new path has been copied to Client. The service reads the path from
            // the live settings model.
            _client.GamePathChanged();
        }
    }

    private void SaveSettings()
    {
        // A failed save is only logged. The in-memory values stay in effect for this session.
        try
        {
            _settingsStore.Save(new ShellSettings(
                Settings.GamePath,
                Settings.Language,
                Settings.GameLanguage,
                Settings.SpeedLimitEnabled,
                Settings.SpeedLimitMBps,
                Settings.AfterLaunch,
                _firstRunCompleted,
                _consentVersion));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Настройки не сохранены");
        }
    }

    /// <summary>
    /// Only these three values are mirrored into the client state model.
    /// </summary>
    private void CopySettingsToClient()
    {
        Client.GamePath = Settings.GamePath;
        Client.SpeedLimitEnabled = Settings.SpeedLimitEnabled;
        Client.SpeedLimitMBps = Settings.SpeedLimitMBps;
    }

    // -------------------- язык --------------------

    public string LanguageLabel => Loc.Instance.Get(Loc.Instance.IsRussian ? "lang_ru" : "lang_en");

    public IRelayCommand<string> SetLanguageCommand { get; }

    private void SetLanguage(string? language)
    {
        // Anything other than Loc.Russian, null included, selects English.
        var lang = language == Loc.Russian ? Loc.Russian : Loc.English;
        if (lang == Settings.Language)
        {
            return;
        }

        // Несохранённые правки открытой панели настроек переживают смену языка.
        Settings.ApplyLanguage(lang);
        Loc.Instance.Language = lang;
        // Saved at once, unlike other settings, which wait for the panel's Save.
        SaveSettings();
    }

    /// <summary>
    /// Values derived from the language are raised again. Only exception-based sign-in errors are
    /// rebuilt; a message built from a key keeps its text, because _lastAuthError is null for it.
    /// </summary>
    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(LanguageLabel));
        OnPropertyChanged(nameof(LatestPatchDate));
        if (_lastAuthError is not null)
        {
            SignInError = AuthErrorText(_lastAuthError);
        }
    }

    // -------------------- сервис клиента --------------------

    private async Task InitializeClientAsync()
    {
        try
        {
            // A failure here is logged only; no snapshot is produced for it.
            await _client.InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Начальное состояние клиента не получено");
        }
    }

    private void OnSnapshot(ClientSnapshot snapshot)
    {
        var previous = _lastSnapshot;
        _lastSnapshot = snapshot;
        Client.Apply(snapshot);
        // ShowSupport depends on the state, so it and the support command are refreshed on every
        // snapshot.
        OnPropertyChanged(nameof(ShowSupport));
        ContactSupportCommand.NotifyCanExecuteChanged();

        // Only the Launching to Running step counts as a game start. Entering Running from any
        // other state does not report a launch.
        if (previous.State == ClientState.Launching && snapshot.State == ClientState.Running)
        {
            OnGameStarted();
        }
        else if (previous.State == ClientState.Running && snapshot.State == ClientState.Ready && !IsDemo)
        {
            // Игра закрыта: за время игры мог выйти патч.
            _ = _client.CheckForUpdateAsync();
        }
        else if (previous.State is ClientState.Downloading or ClientState.Verifying && snapshot.State == ClientState.Ready
                 && snapshot.Kind == DownloadKind.Install)
        {
            // Marked only for an install that ends in Ready. An update finishing the same way is
            // not marked.
            _funnel.Mark("install_done");
        }

        if (snapshot.State == ClientState.Error)
        {
            // Clears the previous support outcome, so a new error starts with no stale text.
            SupportText = null;
        }

        if (snapshot.State is ClientState.Update or ClientState.Paused or ClientState.Ready)
        {
            // The latest patch is refreshed only in states where a patch can be offered or has
            // just been applied.
            RefreshLatestPatch();
        }

        // Автозапуск: лаунчер в трее сам докачивает обновление, если согласие уже дано.
        if (_autoUpdatePending && snapshot.State is not (ClientState.Verifying or ClientState.Downloading))
        {
            // Cleared on the first settled state, so the automatic update is tried at most once.
            // For example, a first snapshot in Update with consent version 1 starts the download,
            // while Ready just clears the flag.
            _autoUpdatePending = false;
            if (snapshot.State is ClientState.Update or ClientState.Paused && _consentVersion >= 1)
            {
                Log.Information("Автозапуск: обновляю клиент в фоне");
                _client.Primary();
            }
        }
    }

    /// <summary>
    /// Главная кнопка. Без папки — сначала настройки; перед первой загрузкой без согласия — окно согласия.
    /// </summary>
    private void OnPrimaryRequested()
    {
        // Decides from the last applied snapshot, not from the service's current one.
        var state = _lastSnapshot.State;
        // With no game folder, installing first needs a path, so settings open instead.
        if (state == ClientState.NotInstalled && string.IsNullOrWhiteSpace(Settings.GamePath))
        {
            OpenSettings();
            return;
        }

        // Any state that starts a download needs consent version 1 or higher. Ready and other
        // states go straight to the service.
        if (state is ClientState.NotInstalled or ClientState.Update or ClientState.Error or ClientState.Paused
            && _consentVersion < 1)
        {
            IsConsentOpen = true;
            return;
        }

        if (state == ClientState.NotInstalled)
        {
            // Marked before the service call, so it is recorded even if the install then fails.
            _funnel.Mark("install_start");
        }

        _client.Primary();
    }

    /// <summary>
    /// Игра запущена: отчёт о запуске с выбранным сервером и действие после запуска
    /// (в демо-режиме его разыгрывает сам <see cref="MockClientService"/>).
    /// </summary>
    private void OnGameStarted()
    {
        _funnel.Mark("game_start");
        _reporter.Report("game_launch", SelectedServer?.Id);
        // In demo mode the mock service performs the after-launch action itself, so here only the
        // report is sent.
        if (IsDemo)
        {
            return;
        }

        // Keep has no case, so the window stays as it is and no event is raised.
        switch (Settings.AfterLaunch)
        {
            case AfterLaunchAction.MinimizeToTray:
                ShowToast(Loc.Instance.Get("toastMin"));
                AfterLaunchRequested?.Invoke(this, AfterLaunchAction.MinimizeToTray);
                break;
            case AfterLaunchAction.Close:
                ShowToast(Loc.Instance.Get("toastClose"));
                AfterLaunchRequested?.Invoke(this, AfterLaunchAction.Close);
                break;
        }
    }

    /// <summary>
    /// После запуска игры окно сворачивается в трей или закрывается (<see cref="AfterLaunchAction.Keep"/> не приходит).
    /// </summary>
    public event EventHandler<AfterLaunchAction>? AfterLaunchRequested;

    private void OpenGameFolder()
    {
        var path = Settings.GamePath;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            Log.Warning("Папка игры {Path} не найдена", path);
            return;
        }

        try
        {
            // The path is quoted so that folders with spaces open. Start may return null, hence
            // the null-conditional Dispose.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось открыть папку игры {Path}", path);
        }
    }

    /// <summary>Окно закрывается: сервис клиента останавливается (загрузку можно будет продолжить).</summary>
    public void Shutdown()
    {
        // Safe to call repeatedly: the second and later calls return at once.
        if (_shutDown)
        {
            return;
        }

        _shutDown = true;
        _backgroundTimer?.Stop();
        _client.Shutdown();
    }

    // -------------------- фоновые проверки --------------------

    private async Task BackgroundCheckAsync()
    {
        // A tick already queued when Shutdown ran still arrives here and exits.
        if (_shutDown)
        {
            return;
        }

        try
        {
            // Running uses the in-game patch check, and a positive result shows a toast. Ready or
            // Update uses the normal check. Downloading and other states skip the client check.
            if (_lastSnapshot.State == ClientState.Running)
            {
                if (await _client.CheckPatchWhilePlayingAsync())
                {
                    RefreshLatestPatch();
                    ShowToast(Loc.Instance.Get("toastPatch"));
                }
            }
            else if (_lastSnapshot.State is ClientState.Ready or ClientState.Update)
            {
                await _client.CheckForUpdateAsync();
            }

            // Skipped while an offer is shown or an update is running. After a dismissal the next
            // tick checks again and can show the offer again.
            if (!IsLauncherUpdateAvailable && !IsLauncherUpdating)
            {
                await CheckLauncherUpdateAsync();
            }
        }
        catch (Exception ex)
        {
            // Any failure ends this tick only; the timer keeps running.
            Log.Warning(ex, "Фоновая проверка не удалась");
        }
    }

    // -------------------- патч из апдейтера --------------------

    private string? _latestPatchNotes;
    private DateTimeOffset? _latestPatchDate;

    /// <summary>Описание последнего патча клиента (patch.json рядом с манифестом).</summary>
    public string? LatestPatchNotes
    {
        get => _latestPatchNotes;
        private set => SetProperty(ref _latestPatchNotes, value);
    }

    /// <summary>
    /// Shown in local time as day, full month name and year, in the current UI culture, and
    /// recomputed on each read.
    /// </summary>
    public string? LatestPatchDate => _latestPatchDate?.ToLocalTime().ToString("d MMMM yyyy", Loc.Instance.Culture);

    private void RefreshLatestPatch()
    {
        var patch = _client.LatestPatch;
        LatestPatchNotes = patch?.Notes;
        // LatestPatchDate is computed, so its change is raised by hand and only when the date
        // differs.
        if (_latestPatchDate != patch?.Date)
        {
            _latestPatchDate = patch?.Date;
            OnPropertyChanged(nameof(LatestPatchDate));
        }
    }

    // -------------------- тост --------------------

    private string _toastText = string.Empty;

    public string ToastText
    {
        get => _toastText;
        private set => SetProperty(ref _toastText, value);
    }

    private int _toastVersion;

    /// <summary>Растёт с каждым тостом: представление тоста заново проигрывает появление.</summary>
    public int ToastVersion
    {
        get => _toastVersion;
        private set => SetProperty(ref _toastVersion, value);
    }

    private void ShowToast(string text)
    {
        ToastText = text;
        // Raised even for identical text, so the same message shown twice still plays the
        // appearance animation.
        ToastVersion++;
    }

    // -------------------- согласие и первый запуск --------------------

    private bool _isConsentOpen;

    public bool IsConsentOpen
    {
        get => _isConsentOpen;
        private set => SetProperty(ref _isConsentOpen, value);
    }

    public IRelayCommand ConsentAcceptCommand { get; }

    public IRelayCommand ConsentCancelCommand { get; }

    private void AcceptConsent()
    {
        IsConsentOpen = false;
        // Math.Max keeps any higher consent version already stored.
        _consentVersion = Math.Max(_consentVersion, 1);
        SaveSettings();
        _funnel.Mark("consent");
        Log.Information("Игрок дал согласие на установку");
        // Calling back into the main button continues the action the overlay interrupted, now past
        // the consent check.
        OnPrimaryRequested();
    }

    private bool _isFirstRunOpen;

    public bool IsFirstRunOpen
    {
        get => _isFirstRunOpen;
        private set => SetProperty(ref _isFirstRunOpen, value);
    }

    public IRelayCommand FirstRunDoneCommand { get; }

    public IRelayCommand FirstRunSkipCommand { get; }

    private void CompleteFirstRun(string step)
    {
        // The overlay always closes, but saving and the funnel mark happen only the first time, so
        // only one of done and skipped is ever recorded.
        IsFirstRunOpen = false;
        if (_firstRunCompleted)
        {
            return;
        }

        _firstRunCompleted = true;
        SaveSettings();
        _funnel.Mark(step);
    }

    // -------------------- ссылки --------------------

    public IRelayCommand<string> OpenLinkCommand { get; }

    private void OpenLink(string? key)
    {
        // Open returns false when the key resolves to no link; that case is only logged.
        if (string.IsNullOrEmpty(key) || !_links.Open(key))
        {
            Log.Warning("Ссылка {Key} не открылась (нет в links.json?)", key);
        }
    }

    // -------------------- поддержка после ошибки загрузки --------------------

    /// <summary>Кнопка «написать в поддержку» рядом с ошибкой клиента.</summary>
    public bool ShowSupport => _support is not null && _lastSnapshot.State == ClientState.Error;

    private bool _isSupportBusy;

    public bool IsSupportBusy
    {
        get => _isSupportBusy;
        private set
        {
            if (SetProperty(ref _isSupportBusy, value))
            {
                // The support command's can-execute depends on this flag, so it is notified on
                // every change.
                ContactSupportCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private string? _supportText;

    public string? SupportText
    {
        get => _supportText;
        private set => SetProperty(ref _supportText, value);
    }

    public IAsyncRelayCommand ContactSupportCommand { get; }

    private async Task ContactSupportAsync()
    {
        if (_support is null)
        {
            return;
        }

        IsSupportBusy = true;
        SupportText = Loc.Instance.Get("sup_sending");
        try
        {
            // Always reports the download-failure reason. The text returned by the service is
            // shown as is.
            var outcome = await _support.ContactSupportAsync(SupportService.ReasonDownloadFailed, null);
            SupportText = outcome.PlayerText;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Обращение в поддержку не отправлено");
            // On failure no text is shown; the exception only goes to the log.
            SupportText = null;
        }
        finally
        {
            IsSupportBusy = false;
        }
    }

    // -------------------- контент --------------------

    private async Task FetchContentAsync(LauncherContentClient content)
    {
        try
        {
            // Cancels the fetch after 30 seconds. The cancellation exception then lands in the
            // catch below.
            using var cts = new CancellationTokenSource(ContentFetchTimeout);
            var loaded = await content.FetchAsync(cts.Token);
            if (loaded is not null)
            {
                // Dispatched, because the await may resume off the UI thread.
                Dispatch(() => ApplyContent(loaded));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Контент лаунчера не догружен");
        }
    }

    /// <summary>Новости, патчноуты и статусы серверов из контента.</summary>
    private void ApplyContent(LauncherContent content)
    {
        News.Replace(ContentMapper.ToNews(content.Feed));
        // An open article is re-pointed to the item with the same Id in the new list. If that item
        // is gone, the old instance stays on screen.
        if (Article is not null && CurrentPage == ShellPage.Article)
        {
            Article = News.Find(Article.Id) ?? Article;
        }

        // Only servers already in the list are updated. Unknown ids are skipped, and servers
        // missing from the content keep their previous status.
        foreach (var entry in content.Servers)
        {
            var server = Servers.FirstOrDefault(s => s.Id == entry.Id);
            if (server is null)
            {
                continue;
            }

            server.Status = ContentMapper.ToStatus(entry.Status);
            server.StatusMessage = ContentMapper.Both(entry.Message);
            server.ApplyInfo(entry.Info);
        }

        // The selected server may have changed status, so the client state is refreshed.
        UpdateClientServer();
        Log.Information("Контент применён: новостей {News}, серверов {Servers}", content.Feed.Count, content.Servers.Count);
    }

    /// <summary>Выбранный сервер — в состояние клиента: от его статуса зависит кнопка «Играть».</summary>
    private void UpdateClientServer()
    {
        var server = SelectedServer;
        Client.ServerName = server?.Name ?? string.Empty;
        // With no server selected, the name is empty and the status is Online.
        Client.ServerStatus = server?.Status ?? ServerStatus.Online;
        Client.ServerMessage = server?.StatusMessage;
    }

    // -------------------- самообновление лаунчера --------------------

    private bool _isLauncherUpdateAvailable;

    public bool IsLauncherUpdateAvailable
    {
        get => _isLauncherUpdateAvailable;
        private set
        {
            if (SetProperty(ref _isLauncherUpdateAvailable, value))
            {
                LauncherUpdateCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private string? _launcherUpdateVersion;

    public string? LauncherUpdateVersion
    {
        get => _launcherUpdateVersion;
        private set => SetProperty(ref _launcherUpdateVersion, value);
    }

    private bool _isLauncherUpdating;

    public bool IsLauncherUpdating
    {
        get => _isLauncherUpdating;
        private set
        {
            if (SetProperty(ref _isLauncherUpdating, value))
            {
                LauncherUpdateCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private int? _launcherUpdatePercent;

    public int? LauncherUpdatePercent
    {
        get => _launcherUpdatePercent;
        private set => SetProperty(ref _launcherUpdatePercent, value);
    }

    private bool _launcherUpdateFailed;

    public bool LauncherUpdateFailed
    {
        get => _launcherUpdateFailed;
        private set => SetProperty(ref _launcherUpdateFailed, value);
    }

    public IAsyncRelayCommand LauncherUpdateCommand { get; }

    public IRelayCommand DismissLauncherUpdateCommand { get; }

    private async Task CheckLauncherUpdateAsync()
    {
        if (_launcherUpdates is null)
        {
            return;
        }

        try
        {
            // A null result means the current version is up to date.
            var version = await _launcherUpdates.Check();
            if (version is null)
            {
                return;
            }

            Log.Information("Доступна новая версия лаунчера {Version}", version);
            LauncherUpdateVersion = FormatVersion(version);
            // A new offer clears any earlier failure flag.
            LauncherUpdateFailed = false;
            IsLauncherUpdateAvailable = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Проверка версии лаунчера не удалась");
        }
    }

    private async Task ApplyLauncherUpdateAsync()
    {
        if (_launcherUpdates is null)
        {
            return;
        }

        IsLauncherUpdating = true;
        LauncherUpdateFailed = false;
        LauncherUpdatePercent = null;
        var applied = false;
        try
        {
            // The progress callback rewrites the shown version and percent on each report.
            applied = await _launcherUpdates.Apply(new Progress<SelfUpdateProgress>(p =>
            {
                LauncherUpdateVersion = FormatVersion(p.Version);
                LauncherUpdatePercent = p.Percent;
            }));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Самообновление лаунчера из главного окна не удалось");
        }
        finally
        {
            // Cleared before the restart or failure branch, so the command's can-execute is
            // restored in both.
            IsLauncherUpdating = false;
        }

        // Restart runs only on success. A false result and an exception both end with the failure
        // flag set.
        if (applied)
        {
            _launcherUpdates.Restart();
            return;
        }

        LauncherUpdateFailed = true;
    }

    /// <summary>
    /// Build is -1 when the version has no third part, so it is shown as 0; for example Version(2,
    /// 1) gives "2.1.0". Revision is dropped.
    /// </summary>
    private static string FormatVersion(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    // -------------------- вход в аккаунт --------------------

    /// <summary>Вход доступен только в рабочем режиме.</summary>
    public bool CanSignIn => !IsDemo;

    private bool _isSignedIn;

    public bool IsSignedIn
    {
        get => _isSignedIn;
        private set
        {
            if (SetProperty(ref _isSignedIn, value))
            {
                // Client.IsGuest is always the inverse of this flag and changes together with it.
                Client.IsGuest = !value;
                SignOutCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private string? _signedInName;

    public string? SignedInName
    {
        get => _signedInName;
        private set => SetProperty(ref _signedInName, value);
    }

    private string _login = string.Empty;

    public string Login
    {
        get => _login;
        // Null from a binding is stored as empty, so Trim and Length below never see null.
        set => SetProperty(ref _login, value ?? string.Empty);
    }

    private string _password = string.Empty;

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value ?? string.Empty);
    }

    /// <summary>
    /// Remembering the session is on by default.
    /// </summary>
    private bool _rememberMe = true;

    public bool RememberMe
    {
        get => _rememberMe;
        set => SetProperty(ref _rememberMe, value);
    }

    private bool _isTotpStep;

    public bool IsTotpStep
    {
        get => _isTotpStep;
        private set
        {
            if (SetProperty(ref _isTotpStep, value))
            {
                ConfirmTotpCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private string _totpCode = string.Empty;

    public string TotpCode
    {
        get => _totpCode;
        set => SetProperty(ref _totpCode, value ?? string.Empty);
    }

    private bool _isSigningIn;

    public bool IsSigningIn
    {
        get => _isSigningIn;
        private set
        {
            if (SetProperty(ref _isSigningIn, value))
            {
                SignInCommand.NotifyCanExecuteChanged();
                ConfirmTotpCommand.NotifyCanExecuteChanged();
                // All three auth commands are disabled while any request or restore runs.
                SignOutCommand.NotifyCanExecuteChanged();
            }
        }
    }

    private string? _signInError;
    private Exception? _lastAuthError;

    public string? SignInError
    {
        get => _signInError;
        private set => SetProperty(ref _signInError, value);
    }

    public IAsyncRelayCommand SignInCommand { get; }

    public IAsyncRelayCommand ConfirmTotpCommand { get; }

    public IRelayCommand CancelTotpCommand { get; }

    public IAsyncRelayCommand SignOutCommand { get; }

    private async Task SignInAsync()
    {
        // Only the login is trimmed; the password is sent exactly as typed.
        var login = Login.Trim();
        if (login.Length == 0 || Password.Length == 0)
        {
            // Empty input is rejected locally, with no request sent.
            SetAuthError(null, "auth_err_empty");
            return;
        }

        IsSigningIn = true;
        // Clears any previous error before the request.
        SetAuthError(null, null);
        try
        {
            var result = await AppServices.AuthService.LoginAsync(login, Password, RememberMe);
            OnSignedIn(result, login);
        }
        catch (TotpRequiredException ex)
        {
            Log.Information("Вход: нужен код двухфакторной аутентификации");
            // A TOTP challenge is not an error: it switches to the code step and leaves the user
            // signed out.
            _challengeId = ex.ChallengeId;
            TotpCode = string.Empty;
            IsTotpStep = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Вход не удался");
            SetAuthError(ex, null);
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    private async Task ConfirmTotpAsync()
    {
        var code = TotpCode.Trim();
        // A missing challenge id and an empty code both show the same empty-code message.
        if (_challengeId is null || code.Length == 0)
        {
            SetAuthError(null, "auth_err_totpEmpty");
            return;
        }

        IsSigningIn = true;
        SetAuthError(null, null);
        try
        {
            var result = await AppServices.AuthService.ConfirmTotpAsync(_challengeId, code, RememberMe);
            // The trimmed login field is used only as a fallback for the signed-in name.
            OnSignedIn(result, Login.Trim());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Подтверждение кода не удалось");
            SetAuthError(ex, null);
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    private void CancelTotp()
    {
        _challengeId = null;
        TotpCode = string.Empty;
        IsTotpStep = false;
        // Returns to the password step with no error shown.
        SetAuthError(null, null);
    }

    private async Task SignOutAsync()
    {
        IsSigningIn = true;
        try
        {
            // A failed server call is only logged. The local session is ended below either way.
            await AppServices.AuthService.LogoutAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Выход из аккаунта: сервер не ответил");
        }
        finally
        {
            IsSigningIn = false;
        }

        IsSignedIn = false;
        SignedInName = null;
        Password = string.Empty;
        Log.Information("Игрок вышел из аккаунта");
    }

    /// <summary>Запомненный вход: refresh-токен из хранилища обновляется на сервере.</summary>
    private async Task RestoreSignInAsync()
    {
        string? token;
        try
        {
            // A storage read failure ends the restore silently, leaving the user signed out.
            token = AppServices.TokenStorage.Load();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Запомненный вход не прочитан");
            return;
        }

        if (string.IsNullOrEmpty(token))
        {
            return;
        }

        // Disables the sign-in buttons while the remembered session is being checked.
        IsSigningIn = true;
        try
        {
            var result = await AppServices.AuthService.RefreshAsync(token);
            // No typed login exists here, so the name comes from the account or from the generic
            // label.
            OnSignedIn(result, null);
            Log.Information("Запомненный вход восстановлен");
        }
        catch (TokenExpiredException)
        {
            // An expired session shows no error; the form simply stays available.
            Log.Information("Запомненный вход истёк — нужен повторный вход");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Запомненный вход не восстановлен");
        }
        finally
        {
            IsSigningIn = false;
        }
    }

    private void OnSignedIn(AuthResult result, string? login)
    {
        // Only the first game account names the user. An empty list falls through to the login,
        // then to the generic label.
        var account = result.GameAccounts.FirstOrDefault();
        SignedInName = !string.IsNullOrWhiteSpace(account?.DisplayName) ? account.DisplayName
            : !string.IsNullOrWhiteSpace(account?.Login) ? account.Login
            : !string.IsNullOrEmpty(login) ? login
            : Loc.Instance.Get("auth_account");
        _challengeId = null;
        Password = string.Empty;
        TotpCode = string.Empty;
        IsTotpStep = false;
        SetAuthError(null, null);
        // Set last, after the TOTP state and the error have been reset.
        IsSignedIn = true;
        Log.Information("Вход выполнен");
    }

    private void SetAuthError(Exception? error, string? key)
    {
        _lastAuthError = error;
        // An exception takes priority over a key, and both null clears the message. AuthErrorText
        // checks specific types before AuthException: a ban with a non-empty reason comes before a
        // plain ban, and a retry-after of 0 is shown as 1 second.
        SignInError = error is not null ? AuthErrorText(error) : key is null ? null : Loc.Instance.Get(key);
    }

    /// <summary>Ошибка входа → текст из таблицы строк.</summary>
    private static string AuthErrorText(Exception error) => error switch
    {
        InvalidCredentialsException => Loc.Instance.Get("auth_err_credentials"),
        AccountBannedException { Reason: { Length: > 0 } reason } =>
            Loc.Instance.Format("auth_err_bannedReason", ("reason", reason)),
        AccountBannedException => Loc.Instance.Get("auth_err_banned"),
        RateLimitException rate => Loc.Instance.Format("auth_err_rateLimit",
            ("s", Math.Max(1, rate.RetryAfterSeconds).ToString())),
        TokenExpiredException => Loc.Instance.Get("auth_err_expired"),
        AuthException { Code: "invalid_totp" } => Loc.Instance.Get("auth_err_totp"),
        AuthException or ApiException => Loc.Instance.Get("auth_err_failed"),
        HttpRequestException or TaskCanceledException or TimeoutException => Loc.Instance.Get("auth_err_network"),
        _ => Loc.Instance.Get("auth_err_unexpected"),
    };

    // -------------------- дев-панель --------------------

    public IReadOnlyList<ClientState> DebugStates { get; } = Enum.GetValues<ClientState>();

    public IRelayCommand<object?> DebugSetStateCommand { get; }

    private void DebugSetState(object? parameter)
    {
        // Accepts a ClientState or its name, case-insensitively. Anything else is ignored.
        ClientState? state = parameter switch
        {
            ClientState s => s,
            string name when Enum.TryParse<ClientState>(name, ignoreCase: true, out var parsed) => parsed,
            _ => null,
        };
        if (state is { } value)
        {
            _client.DebugSetState(value);
        }
    }

    // -------------------- общее --------------------

    /// <summary>События сервисов приходят из любого потока — модели меняются только в UI-потоке.</summary>
    private static void Dispatch(Action action)
    {
        // With no application dispatcher, or when already on the UI thread, the action runs
        // inline. Otherwise BeginInvoke queues it, and the caller does not wait for it.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.BeginInvoke(action);
        }
    }
}
