/*
 * Starts the WPF launcher and makes sure only one copy runs per session, using a named mutex and a
 * named activation event. A later launch signals the running copy through the event, or finds its
 * window directly, and then exits. The first copy sets up logging and crash handlers, then drives
 * the splash through a fixed order: config and language, services, reporter and support, mirror
 * ranking, a connection gate, self-update, content fetch, and finally the shell window. The mutex,
 * the reporter, the funnel, the support service and the activation flag are fields shared by
 * startup, the activation callback and the restart path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using VelvaLin.Core;
using VelvaLin.Core.Services;
using VelvaLin.Core.Services.ConfigStore;
using VelvaLin.Core.Services.Content;
using VelvaLin.Core.Services.Reports;
using VelvaLin.Shell;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Services;
using VelvaLin.Shell.ViewModels;
using VelvaLin.Updater.Diagnostics;
using VelvaLin.Updater.Reports;
using VelvaLin.Views;
using Serilog;
using SelfUpdater = VelvaLin.Core.Services.SelfUpdater;

namespace VelvaLin;

public partial class App : Application
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current Windows session, so copies running in
    /// other user sessions do not block each other.
    /// </summary>
    private const string SingleInstanceMutexName = @"Local\VelvaLin.SingleInstance";

    /// <summary>
    /// Owned from startup until OnExit or RestartOnNewVersion. It is null after a second instance
    /// disposes it or after a restart releases it, and both release paths use null-conditional
    /// calls for that reason.
    /// </summary>
    private Mutex? _singleInstance;

    /// <summary>
    /// Ключ запуска после самообновления. Парный повторный запуск лаунчер ВСЕГДА
    /// видит запущенным — без этого ключа самообновление успевало запуститься, а ждать
    /// не умело, и экземпляр самообновления сразу завершался: игрок видел, что лаунчер
    /// закрылся и пропал, хотя на самом деле перезапускался.
    /// </summary>
    private const string AfterUpdateArg = "--after-update";

    /// <summary>
    /// Assigned in OnStartup right after the reporter; reads go through Support, which throws if
    /// called earlier.
    /// </summary>
    private SupportService? _support;
    /// <summary>
    /// Null until CreateLauncherReporter runs, so both crash handlers use ?. and a crash before
    /// that point is only logged.
    /// </summary>
    private ILauncherReporter? _reporter;
    /// <summary>
    /// The primary instance creates this event; a second launch opens it by name and sets it.
    /// </summary>
    private const string ActivateEventName = @"Local\VelvaLin.Activate";
    /// <summary>
    /// The event and its thread-pool wait registration; OnExit unregisters the wait before
    /// disposing the event.
    /// </summary>
    private EventWaitHandle? _activateEvent;
    private RegisteredWaitHandle? _activateWait;
    /// <summary>
    /// Set when another launch signals during startup. It is read after the shell is built, to
    /// choose between the tray and a visible window and to bring the window forward.
    /// </summary>
    private volatile bool _activationRequested;

    /// <summary>
    /// Этап первого запуска. Заполняется в <see cref="CreateLauncherReporter"/>.
    /// </summary>
    private FirstRunFunnel _funnel = FirstRunFunnel.Disabled;

    /// <summary>
    /// Поддержка. Она живёт здесь, а не в <see cref="ShellWindow"/>: заставка открывает её до того,
    /// как главное окно построено.
    /// </summary>
    private SupportService Support => _support ?? throw new InvalidOperationException("SupportService ещё не создан");

    // AllowSetForegroundWindow / EnumWindows / GetWindowThreadProcessId / GetWindowText /
    // ShowWindow / IsIconic / SetForegroundWindow — чтобы НАЙТИ окно запущенного экземпляра
    // по его процессу и заголовку и вывести его на передний план.
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    /// <summary>
    /// EnumWindows keeps calling this for each top-level window while it returns true; returning
    /// false stops the enumeration.
    /// </summary>
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, System.Text.StringBuilder text, int maxCount);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
    /// <summary>
    /// ASFW_ANY lets any process take the foreground, so the signalled instance can raise its own
    /// window.
    /// </summary>
    private const int AsfwAny = -1;
    private const string ShellWindowTitle = "VelvaLin";
    /// <summary>
    /// SW_SHOW for a normal window, SW_RESTORE for a minimized one; ShowWindowOfRunningInstance
    /// picks between them with IsIconic.
    /// </summary>
    private const int SwShow = 5;
    private const int SwRestore = 9;

    /// <summary>
    /// Each early return leaves through Shutdown. Anything thrown inside the big try closes the
    /// splash, shows a message and exits with code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Лог: в окно отладки и в файл по дням, хранится неделя.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "VelvaLin", "logs", "launcher-.log");
        // Serilog inserts the date between the hyphen and the extension of launcher-.log, starts a
        // new file each day and keeps seven files.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(logPath,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7)
            .CreateLogger();

        // Глобальный обработчик — последняя линия обороны: всё, что не поймали ViewModel-уровень
        // и фоновые сервисы, должно попасть в лог И быть показано игроку вместо тихого закрытия.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Fatal(args.Exception, "Необработанное исключение в UI-потоке");
            // Marking the exception handled stops WPF from ending the process before the message
            // box is shown; Shutdown(1) then exits with an error code.
            args.Handled = true;
            _reporter?.Track(LauncherEvent.FromException(args.Exception, "ui"));
            MessageBox.Show(
                $"Критическая ошибка:\n\n{args.Exception.Message}",
                "VelvaLin — Ошибка",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        };
        // Exceptions from other threads cannot be marked handled here, so they are only logged and
        // reported.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                Log.Fatal(ex, "Необработанное исключение (не UI-поток)");
                _reporter?.Track(LauncherEvent.FromException(ex, "background"));
            }
        };

        Log.Information("=== VelvaLin запускается ===");

        // Flags are matched case-insensitively at any position in the arguments.
        var afterUpdate = e.Args.Any(a => string.Equals(a, AfterUpdateArg, StringComparison.OrdinalIgnoreCase));

        const string autoStartArg = "--autostart";
        // Запуск через автозапуск Windows: заставку не показываем.
        var launchedByAutoStart = e.Args.Any(a => string.Equals(a, autoStartArg, StringComparison.OrdinalIgnoreCase));

        // Одиночный экземпляр — Local-mutex. Второй экземпляр разворачивает окно первого и завершается.
        _singleInstance = new Mutex(initiallyOwned: true, SingleInstanceMutexName, out var createdNew);
        // После самообновления парный экземпляр запускается мгновенно — handover дождаться.
        if (!createdNew && afterUpdate)
        {
            // After a self-update the old process may still hold the mutex. Waiting up to 15 s
            // lets this copy take over as primary instead of exiting as a duplicate.
            createdNew = WaitForPreviousInstance(_singleInstance);
        }

        // Reached when another instance holds the mutex and, for an after-update launch, did not
        // release it in time.
        if (!createdNew)
        {
            Log.Information("Лаунчер уже запущен — второй экземпляр разворачивает его окно и завершается");

            // The event path is tried first. Searching for the window by title runs only when the
            // event cannot be opened or set.
            if (!SignalRunningInstance())
            {
                ShowWindowOfRunningInstance();
            }

            // Disposed without ReleaseMutex because this instance never acquired ownership.
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown(0);
            return;
        }

        // Only the primary instance gets here, so it alone creates and waits on the activation
        // event.
        ListenForActivation();
        // Closing the main window ends the app. MainWindow is switched from the splash to the
        // shell before the splash closes, so that close does not end the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        // Settings must be loaded before the language is applied and before any localized splash
        // text is read.
        ConfigStore.Instance.Load();
        Loc.Instance.Language = ConfigStore.Instance.Settings.Language;

        var splash = new SplashWindow();
        // The splash is MainWindow even when it stays hidden at autostart.
        // ActivateFromAnotherLaunch checks IsVisible before raising it.
        MainWindow = splash;

        // При автозапуске заставку не показываем.
        if (!launchedByAutoStart)
        {
            splash.Show();
        }

        try
        {
            splash.SetStatus(Loc.Instance["splash_starting"]);
            // Services must exist before the reporter, support and mirror ranking, because all of
            // them reach into AppServices.
            AppServices.Initialize();

            // Also fills _funnel, which the shell view model receives further down.
            _reporter = CreateLauncherReporter();

            // Поддержка поднимается здесь, не в ShellWindow: игрок должен уметь открыть её уже на заставке.
            // Очередь заявок, накопленных без сети, уходит в фоне.
            _support = new SupportService(
                _reporter,
                ExternalLinks.Load(),
                () => ConfigStore.Instance.Settings.InstallId,
                () => ConfigStore.Instance.Settings.GameClientPath,
                () => AppServices.GameLauncher.IsClientRunning());
            // Fire-and-forget; startup does not wait for queued support requests to be sent.
            _ = Task.Run(_support.FlushOutboxAsync);

            splash.SetStatus(Loc.Instance["splash_checkUpdates"]);

            // После самообновления убираем то, что осталось от прошлой версии.
            if (afterUpdate)
            {
                // Cleanup runs only for the copy started with --after-update.
                AppServices.SelfUpdater.CleanupAfterUpdate();
            }

            // Ranking results feed both the mirror report and the AllFailed check inside
            // WaitForConnectionAsync.
            await RankMirrorsAsync();
            TrackMirrorCheck();

            // Без связи дальше не идём. При автозапуске ошибку подключения не показываем.
            if (!launchedByAutoStart && !await WaitForConnectionAsync(splash))
            {
                // False means the player closed the launcher on the connection error screen. At
                // autostart the gate is skipped entirely and startup continues whatever the
                // ranking showed.
                Shutdown(0);
                return;
            }

            splash.SetStatus(Loc.Instance["splash_checkUpdates"]);

            // 1. Проверка и применение обновлений лаунчера
            try
            {
                // Stays null unless the updater reports progress, and then no self_update report
                // is sent.
                Version? updatingTo = null;
                var selfClock = System.Diagnostics.Stopwatch.StartNew();
                var updated = await AppServices.SelfUpdater.CheckAndApplyAsync(
                    new Progress<SelfUpdater.SelfUpdateProgress>(
                        p => { updatingTo = p.Version; ShowSelfUpdate(splash, p); }));
                if (updatingTo != null)
                {
                    TrackSelfUpdate(updatingTo, updated, selfClock.Elapsed);
                }

                // When the update was applied, the restart replaces the shell; this copy never
                // builds a main window.
                if (updated)
                {
                    RestartAfterUpdate(splash);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed self-update does not stop the launch; the current version opens.
                Log.Warning(ex, "SelfUpdater завершился с ошибкой — продолжаем запуск");
            }

            splash.SetStatus(Loc.Instance["splash_server"]);
            splash.SetIndeterminate();

            // 2. Контент лаунчера
            var contentClient = LauncherContentClient.FromApiJson();
            // Null means no fresh content. The shell still receives contentClient and falls back
            // to what was saved earlier.
            LauncherContent? contentLoaded = null;
            if (contentClient.IsConfigured)
            {
                // The fetch is limited to 4 s; a cancellation at the timeout is logged and
                // swallowed.
                try { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)); contentLoaded = await contentClient.FetchAsync(cts.Token); }
                catch (OperationCanceledException) { Log.Information("Контент: не успел за 4 с — откроемся с сохранённым"); }
            }

            // 3. Загрузка ShellWindow
            splash.SetStatus(Loc.Instance["splash_opening"]);
            var extLinks = ExternalLinks.Load();
            // --demo builds the view model from links alone, without settings, updater, reporter
            // or support.
            var demo = e.Args.Any(a => string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase));
            // The updater lambdas read settings on every call, so changes apply without a restart.
            // The limit is converted from MB/s to bytes/s: 5 gives 5 × 1024 × 1024 = 5,242,880,
            // and a disabled limit gives null.
            var shell = new ShellWindow(demo
                ? new ShellViewModel(extLinks)
                : new ShellViewModel(
                    extLinks,
                    new ConfigSettingsStore(ConfigStore.Instance),
                    settings => new UpdaterClientService(
                        AppServices.Updater,
                        AppServices.GameLauncher,
                        () => settings.GamePath,
                        () => settings.SpeedLimitEnabled ? settings.SpeedLimitMBps * 1024L * 1024L : (long?)null),
                    new WindowsSystemIntegration(),
                    _reporter,
                    launchedByAutoStart,
                    _funnel,
                    contentClient, contentLoaded,
                    CreateLauncherUpdates(),
                    _support));

            MainWindow = shell;

            // При автозапуске лаунчер уходит сразу в трей, если его не попросили показаться.
            if (launchedByAutoStart && !_activationRequested) shell.ShowInTray();
            else shell.Show();

            // Safe to close now because MainWindow already points at the shell. After an update or
            // an activation request, a visible shell is then brought to the front.
            splash.Close();

            // После самообновления или повторного запуска — выводим окно вперёд
            if ((afterUpdate || _activationRequested) && MainWindow is ShellWindow anyShell && anyShell.IsVisible)
                anyShell.BringToFront();
        }
        catch (Exception ex)
        {
            // Startup failure: the error is logged, and XAML parse errors also get their source
            // location.
            Log.Fatal(ex, "Критическая ошибка при запуске");
            if (ex is System.Windows.Markup.XamlParseException xpe)
                Log.Fatal("Место ошибки XAML: {Uri}, строка {Line}, позиция {Pos}",
                    xpe.BaseUri, xpe.LineNumber, xpe.LinePosition);
            // Switching to explicit shutdown keeps closing the splash from ending the app before
            // the message box appears.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            splash.Close();
            MessageBox.Show($"Ошибка запуска лаунчера:\n\n{ex.Message}", "VelvaLin — Критическая ошибка",
                MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>
    /// Проверяет зеркала обновлений и пишет в лог результаты и порядок, в котором с них будут качать.
    /// </summary>
    private static async Task RankMirrorsAsync()
    {
        // Without a ranking component, there is nothing to check or log.
        var ranking = AppServices.Updater.MirrorRanking;
        if (ranking is null) return;
        try
        {
            await ranking.EnsureRankedAsync(CancellationToken.None);
            foreach (var r in ranking.LastResults)
            {
                // ChunkBytes set means the provider cuts long transfers, and the text gives the
                // chunk size in KB: 262144 bytes gives 256 KB. Sizes use integer division.
                Log.Information("Зеркало {Mirror}: {Result}, {Kb} КБ за {Ms} мс",
                    r.Mirror.Name,
                    r.ChunkBytes is { } cap ? $"режется провайдером — качаю кусочками по {cap / 1024} КБ" : r.Ok ? "отвечает" : "не отдало пробу",
                    r.Bytes / 1024,
                    (long)r.Elapsed.TotalMilliseconds);
            }
            // Logs the order in which downloads will try the mirrors.
            Log.Information("Порядок зеркал: {Order}",
                string.Join(" → ", AppServices.Updater.GetOrderedMirrors().Select(m => m.Name)));
        }
        catch (Exception ex)
        {
            // On failure the order configured in updater.json is used.
            Log.Warning(ex, "Проверка зеркал не удалась — порядок из updater.json");
        }
    }

    /// <summary>
    /// Отправляет в отчёты результаты проверки зеркал и зеркало, с которого будут качать.
    /// </summary>
    private void TrackMirrorCheck()
    {
        var ranking = AppServices.Updater.MirrorRanking;
        // The pattern needs a non-null result list with at least one entry.
        if (ranking is null || ranking.LastResults is not { Count: >= 1 } results) return;
        // A mirror counts as ok only if it answered the probe and needs no chunking.
        var rows = results.Select(r => new Dictionary<string, object?>
        {
            ["name"] = r.Mirror.Name,
            ["ok"] = r.Ok && r.ChunkBytes is null,
            ["chunk_kb"] = r.ChunkBytes is { } c ? c / 1024 : null,
            ["ms"] = (long)r.Elapsed.TotalMilliseconds,
            ["kb"] = r.Bytes / 1024,
        }).ToList();

        // The with expression copies the created event record. Mirror is the first mirror in the
        // download order, or null if the list is empty.
        _reporter?.Track(LauncherEvent.Create("mirrors") with
        {
            Outcome = ranking.AllFailed ? "all_failed" : "ok",
            Mirror = AppServices.Updater.GetOrderedMirrors() is { Count: >= 1 } order ? order[0].Name : null,
            Details = new Dictionary<string, object?> { ["results"] = rows },
        });
    }

    /// <summary>
    /// Отчёт о самообновлении лаунчера: с какой версии на какую, удалось ли и сколько заняло.
    /// </summary>
    private void TrackSelfUpdate(Version to, bool applied, TimeSpan took)
    {
        // Versions are shown as major.minor.build. Build is -1 when the version has only two
        // parts, so Math.Max turns 1.4 into "1.4.0"; a missing assembly version becomes 0.0.0.
        var from = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        _reporter?.Track(LauncherEvent.Create("self_update") with
        {
            Kind = "launcher",
            Outcome = applied ? "ok" : "failed",
            DurationMs = (long)took.TotalMilliseconds,
            Details = new Dictionary<string, object?>
            {
                ["from"] = $"{from.Major}.{from.Minor}.{Math.Max(0, from.Build)}",
                ["to"] = $"{to.Major}.{to.Minor}.{Math.Max(0, to.Build)}",
            },
        });
    }

    /// <summary>
    /// Пока ни одно зеркало не отвечает, заставка не идёт дальше: показывает ошибку подключения,
    /// даёт повторить проверку или написать в поддержку.
    /// </summary>
    /// <returns>true — идти дальше; false — игрок закрыл лаунчер.</returns>
    private async Task<bool> WaitForConnectionAsync(SplashWindow splash)
    {
        // Shared with the local OnSupport handler: sending hides diagnosis hints once a request
        // starts, and diagnosis holds the latest check so the request can include it.
        var sending = false;
        Task<DiagnosticResult>? diagnosis = null;

        // Subscribed only while the loop runs; the finally block unsubscribes on every exit path.
        splash.SupportRequested += OnSupport;
        try
        {
            while (true)
            {
                // The loop ends as soon as there is no ranking or at least one mirror answered.
                var ranking = AppServices.Updater.MirrorRanking;
                if (ranking is null || !ranking.AllFailed) break;

                Log.Warning("Ни одно зеркало не ответило — ошибка подключения на заставке");

                // Each round starts a new diagnosis and clears sending so its hint can show again.
                sending = false;
                splash.ShowSupport(Loc.Instance["sup_checking"]);
                var current = Support.DiagnoseAsync();
                diagnosis = current;
                // Runs only on success. The hint is written only if this diagnosis is still the
                // latest and no request is being sent, so an older round cannot overwrite a newer
                // hint.
                _ = current.ContinueWith(t =>
                {
                    if (!sending && ReferenceEquals(diagnosis, current))
                        splash.SetHint(SupportService.PlayerHint(t.Result));
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

                // The player either retries, which continues the loop, or closes the launcher.
                if (!await splash.ShowErrorAsync(Loc.Instance["splash_noConnection"]))
                {
                    Log.Information("Игрок закрыл лаунчер на ошибке подключения");
                    return false;
                }

                splash.SetStatus(Loc.Instance["splash_server"]);
                try
                {
                    // A failed recheck is only logged; the loop then tests AllFailed again and
                    // shows the error once more if nothing answers.
                    await ranking.RerankAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Повторная проверка зеркал не удалась");
                }
            }
            return true;
        }
        finally
        {
            splash.SupportRequested -= OnSupport;
        }

        // Waits for the current diagnosis, even a slow one, before sending the request with it,
        // then shows the outcome text.
        async void OnSupport(object? sender, EventArgs e)
        {
            sending = true;
            splash.SetSupportBusy(true);
            splash.SetHint(Loc.Instance["sup_sending"]);
            try
            {
                // Диагностику ждём тоже: она уходит вместе с заявкой.
                var diag = diagnosis is null ? null : await diagnosis;
                var outcome = await Support.ContactSupportAsync("no_connection", diag);
                splash.SetHint(outcome.PlayerText);
            }
            finally
            {
                // The busy state is cleared even when sending throws.
                splash.SetSupportBusy(false);
            }
        }
    }

    /// <summary>
    /// Показывает ход самообновления на заставке: версию и, если известен, процент.
    /// </summary>
    private static void ShowSelfUpdate(SplashWindow splash, SelfUpdater.SelfUpdateProgress p)
    {
        // The same version format as in the self-update report.
        var version = $"{p.Version.Major}.{p.Version.Minor}.{Math.Max(0, p.Version.Build)}";
        // Without a percent, only the version is shown and the progress bar is left as it was.
        if (p.Percent is { } percent)
        {
            splash.SetStatus(Loc.Instance.Format("splash_updatingPct", ("v", version), ("p", percent.ToString())));
            splash.SetProgress(percent, 100);
        }
        else
        {
            splash.SetStatus(Loc.Instance.Format("splash_updating", ("v", version)));
        }
    }

    /// <summary>
    /// Создаёт отправитель отчётов и воронку первого запуска. При первом запуске заводит
    /// <c>InstallId</c> и запоминает, откуда скачан лаунчер. Без адресов или ключа в <c>api.json</c>
    /// отчёты выключены.
    /// </summary>
    private ILauncherReporter CreateLauncherReporter()
    {
        // An empty InstallId marks the first run: an id is generated, the download id is derived
        // from the exe path, the file name is normalized and a fresh funnel state is created, all
        // saved at once.
        var settings = ConfigStore.Instance.Settings;
        var installId = settings.InstallId;
        var created = string.IsNullOrEmpty(installId);
        if (created)
        {
            installId = Guid.NewGuid().ToString();
            settings.InstallId = installId;
            settings.DownloadId = DownloadSource.FromExePath(Environment.ProcessPath);
            LauncherExe.NormalizeDownloadedName();
            settings.Funnel = new FunnelState();
            ConfigStore.Instance.Save();
            Log.Information("Первый запуск: ID скачивания {DownloadId}", settings.DownloadId ?? "неизвестен");
        }

        ILauncherReporter reporter;
        var options = ReportsOptions.Load();
        // Without addresses or a key, a null reporter is used; the funnel is still created and
        // given its Track method.
        if (!LauncherReporter.IsConfigured(options))
        {
            Log.Information("Отчёты о запуске выключены: в api.json нет адресов или ключа");
            reporter = new NullLauncherReporter();
        }
        else
        {
            // The install id and download id are read through getters on each call, and an invalid
            // download id is sent as null.
            var real = new LauncherReporter(
                options,
                HasConsent,
                () => ConfigStore.Instance.Settings.InstallId,
                null,
                () => DownloadSource.IsValid(ConfigStore.Instance.Settings.DownloadId)
                    ? ConfigStore.Instance.Settings.DownloadId
                    : null);
            _ = Task.Run(real.FlushAsync);   // Отправить то, что накопилось без сети.
            reporter = real;
        }

        // The funnel saves its state through ConfigStore, checks consent itself and reports
        // through the same reporter. The launch stage is marked on every start.
        _funnel = new FirstRunFunnel(
            settings.Funnel,
            ConfigStore.Instance.Save,
            HasConsent,
            reporter.Track);
        _funnel.Mark("launch");
        return reporter;
    }

    /// <summary>
    /// Отчёты шлются только после согласия игрока.
    /// </summary>
    private static bool HasConsent() => ConfigStore.Instance.Settings.ConsentVersion >= 1;

    /// <summary>
    /// Ждёт сигнала от повторного запуска лаунчера, чтобы развернуть окно.
    /// </summary>
    private void ListenForActivation()
    {
        try
        {
            // AutoReset wakes one wait per Set and resets itself, so each repeated launch causes
            // one activation.
            _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
            // A timeout of -1 waits forever, and executeOnlyOnce false keeps the registration
            // alive for every signal. The thread-pool callback moves the work to the UI thread
            // through the Dispatcher.
            _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateEvent,
                (_, _) => Dispatcher.BeginInvoke(ActivateFromAnotherLaunch), null, -1, false);
        }
        catch (Exception ex)
        {
            // Without the event, a repeated launch falls back to finding the window by title.
            Log.Warning(ex, "Сигнал второго экземпляра недоступен — повторный запуск покажет сообщение");
        }
    }

    /// <summary>
    /// Повторный запуск: выводит вперёд главное окно или заставку.
    /// </summary>
    private void ActivateFromAnotherLaunch()
    {
        Log.Information("Повторный запуск лаунчера — разворачиваю окно");
        // Set before checking windows, so a signal during the splash makes OnStartup show the
        // shell instead of hiding it in the tray.
        _activationRequested = true;

        if (MainWindow is ShellWindow shell)
        {
            shell.RestoreAndFocus();
        }
        else if (MainWindow is SplashWindow splash && splash.IsVisible)
        {
            // Switching Topmost on and off lifts the splash above other windows without leaving it
            // pinned there.
            splash.Activate();
            splash.Topmost = true;
            splash.Topmost = false;
        }
    }

    /// <summary>
    /// Подаёт сигнал запущенному экземпляру. false — сигнал подать не удалось.
    /// </summary>
    private static bool SignalRunningInstance()
    {
        try
        {
            // False when no running instance created the event.
            if (!EventWaitHandle.TryOpenExisting(ActivateEventName, out var signal)) return false;
            using (signal)
            {
                // Lets the running instance take the foreground when it handles the signal.
                AllowSetForegroundWindow(AsfwAny);
                return signal.Set();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось подать сигнал запущенному лаунчеру");
            return false;
        }
    }

    /// <summary>
    /// Ждёт, пока прежний экземпляр освободит мьютекс (после самообновления).
    /// </summary>
    private static bool WaitForPreviousInstance(Mutex mutex)
    {
        try
        {
            // True once the previous copy releases the mutex within 15 s.
            return mutex.WaitOne(TimeSpan.FromSeconds(15));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this thread, so this copy continues as the
            // owner.
            return true;
        }
    }

    /// <summary>
    /// Looks for a top-level window titled exactly like the shell among other processes with the
    /// same name as this one, and restores it.
    /// </summary>
    private static void ShowWindowOfRunningInstance()
    {
        try
        {
            using var self = System.Diagnostics.Process.GetCurrentProcess();
            // Collects the ids of the other processes and disposes each Process object right away.
            var others = System.Diagnostics.Process.GetProcessesByName(self.ProcessName)
                .Where(p => p.Id != self.Id)
                .Select(p => { using (p) return (uint)p.Id; })
                .ToHashSet();
            if (others.Count == 0) return;

            // Ищем окно запущенного экземпляра по его процессу и заголовку.
            nint found = IntPtr.Zero;
            // Titles of 64 characters or more are cut by GetWindowText and so can never match.
            var title = new System.Text.StringBuilder(64);
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out var pid);
                // Returning true skips the window and continues the enumeration; the first window
                // that matches stops it.
                if (!others.Contains(pid)) return true;
                title.Clear();
                GetWindowText(hwnd, title, title.Capacity);
                if (title.ToString() != ShellWindowTitle) return true;
                found = hwnd;
                return false;
            }, IntPtr.Zero);

            if (found == IntPtr.Zero)
            {
                Log.Information("Окно запущенного лаунчера не найдено — выходим молча");
                return;
            }

            // A minimized window is restored; any other is simply shown.
            ShowWindow(found, IsIconic(found) ? SwRestore : SwShow);
            SetForegroundWindow(found);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось развернуть окно запущенного лаунчера");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is unregistered before the event is disposed. ReleaseMutex throws
        // ApplicationException when this thread does not own the mutex, and that case is ignored.
        _activateWait?.Unregister(null);
        _activateEvent?.Dispose();
        try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { /* не наш — не трогаем */ }
        _singleInstance?.Dispose();
        Log.Information("=== VelvaLin завершается (код {Code}) ===", e.ApplicationExitCode);
        // Flushes the file log last, so the exit message is written.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Проверка и установка обновлений лаунчера из главного окна.
    /// </summary>
    private LauncherUpdates CreateLauncherUpdates() => new(
        () => AppServices.SelfUpdater.CheckAsync(),
        async progress =>
        {
            // Same steps as the splash path, but progress goes to the main window and the restart
            // is handed to RestartOnNewVersion.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Version? updatingTo = null;
            var applied = await AppServices.SelfUpdater.CheckAndApplyAsync(
                new Progress<SelfUpdater.SelfUpdateProgress>(p => { updatingTo = p.Version; progress.Report(p); }));
            if (updatingTo != null) TrackSelfUpdate(updatingTo, applied, clock.Elapsed);
            return applied;
        },
        RestartOnNewVersion);

    /// <summary>
    /// Перезапуск после самообновления, начатого с заставки.
    /// </summary>
    private void RestartAfterUpdate(SplashWindow splash)
    {
        // Shows the restart status on the splash before the windows close.
        splash.SetStatus(Loc.Instance["splash_restarting"]);
        RestartOnNewVersion();
    }

    /// <summary>
    /// Отпускает мьютекс, запускает новую версию с ключом <see cref="AfterUpdateArg"/> и закрывает текущую.
    /// </summary>
    private void RestartOnNewVersion()
    {
        Log.Information("Самообновление: перезапуск на новой версии");
        // Releasing the mutex first lets the new copy, which waits on it, take ownership as soon
        // as possible.
        try { _singleInstance?.ReleaseMutex(); } catch (ApplicationException) { /* не наш — не трогаем */ }
        _singleInstance?.Dispose();
        _singleInstance = null;
        // Explicit mode stops closing the windows below from shutting the app down mid-loop, so
        // Shutdown(0) sets the exit code.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(LauncherExe.Path, AfterUpdateArg)
            {
                UseShellExecute = false,
            };
            using var process = System.Diagnostics.Process.Start(psi);
            // Lets the new process bring its own window to the front.
            if (process != null) AllowSetForegroundWindow(process.Id);
        }
        catch (Exception ex)
        {
            // If the new copy cannot be started, the player is told to start it by hand, and this
            // copy still exits.
            Log.Error(ex, "Самообновление: не удалось запустить новую версию");
            MessageBox.Show("Лаунчер обновлён. Запустите его снова.", "VelvaLin",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // The Windows collection is copied first because closing a window removes it from that
        // collection.
        foreach (var window in Windows.OfType<Window>().ToList()) window.Close();
        Shutdown(0);
    }
}
