/*
 * Simulates the game client's lifecycle (install or update download, file verification, launch and
 * a running session) with a WPF DispatcherTimer instead of real work. Primary and CheckFiles
 * choose the next state from the current snapshot and pass it to Start. Start publishes that state
 * and arms the timer with an interval that depends on the state. OnTick advances progress or the
 * session clock, and when a stage completes it calls Start again, so Downloading leads to
 * Verifying, then to _afterVerify, and Launching leads to Running. Every change goes through
 * Publish, which replaces _snapshot and raises SnapshotChanged. The settings delegate is read at
 * tick time, so settings changes apply to the next tick.
 */
using System.Windows.Threading;
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;
using VelvaLin.Updater.Manifest;

namespace VelvaLin.Shell.Services;

public sealed class MockClientService : IClientService
{
    /// <summary>
    /// Used as the starting speed and as the fallback whenever a Downloading snapshot reaches Start
    /// with a zero or negative speed.
    /// </summary>
    private const double DefaultSpeedMBps = 34.2;

    /// <summary>
    /// The parameterless DispatcherTimer ticks on the dispatcher of the thread that constructs the
    /// service, so OnTick and the events it raises run on that thread.
    /// </summary>
    private readonly DispatcherTimer _timer = new();
    private readonly Random _rng = new();
    /// <summary>
    /// Returns whether the speed limit is on, the limit in MB/s and the after-launch action; it is
    /// called again on every download tick and at launch rather than cached.
    /// </summary>
    private readonly Func<(bool enabled, int mbps, AfterLaunchAction after)> _settings;
    /// <summary>
    /// Starts in Update, so the first Primary call begins an update download.
    /// </summary>
    private ClientSnapshot _snapshot = new()
    {
        State = ClientState.Update,
        Kind = DownloadKind.Update,
        SpeedMBps = DefaultSpeedMBps,
    };

    /// <summary>Куда перейти после проверки файлов.</summary>
    private ClientState _afterVerify = ClientState.Ready;

    /// <summary>
    /// The tick handler is attached here, but the timer stays stopped until Start sets a positive
    /// interval.
    /// </summary>
    public MockClientService(Func<(bool enabled, int mbps, AfterLaunchAction after)> settings)
    {
        _settings = settings;
        _timer.Tick += OnTick;
    }

    public ClientSnapshot Snapshot => _snapshot;

    public event EventHandler<ClientSnapshot>? SnapshotChanged;
    public event EventHandler<string>? Notification;

    // В демо-режиме проверка обновлений не нужна: сервис просто публикует
    // текущее состояние.
    public Task InitializeAsync()
    {
        Publish(_snapshot);
        return Task.CompletedTask;
    }

    public void Primary()
    {
        // Verifying, Launching and Running are not listed, so Primary does nothing while those
        // stages run.
        switch (_snapshot.State)
        {
            case ClientState.NotInstalled:
                Start(_snapshot with
                {
                    State = ClientState.Downloading,
                    Kind = DownloadKind.Install,
                    Progress = 0,
                    SpeedMBps = DefaultSpeedMBps,
                });
                break;

            case ClientState.Update:
                Start(_snapshot with
                {
                    State = ClientState.Downloading,
                    Kind = DownloadKind.Update,
                    Progress = 0,
                    SpeedMBps = DefaultSpeedMBps,
                });
                break;

            case ClientState.Downloading:
                // Paused maps to a zero interval in Start, so the timer stops; Progress stays in
                // the snapshot, so resuming continues from the same point.
                Start(_snapshot with { State = ClientState.Paused });
                break;

            case ClientState.Paused:
            case ClientState.Error:
                // Resuming keeps Progress, Kind and speed; a non-positive speed is replaced with
                // the default inside Start.
                Start(_snapshot with { State = ClientState.Downloading });
                break;

            case ClientState.Ready:
                Start(_snapshot with { State = ClientState.Launching });
                break;
        }
    }

    public void CheckFiles()
    {
        switch (_snapshot.State)
        {
            case ClientState.Ready:
            case ClientState.Update:
            case ClientState.Error:
                // Every verification path ends in Ready, including a check started from Update or
                // Error.
                _afterVerify = ClientState.Ready;
                Start(_snapshot with { State = ClientState.Verifying, Progress = 0 });
                break;
        }
    }

    public void GamePathChanged()
    {
        // Демо: папка присутствует всегда, переключать нечего.
    }

    // В демо-режиме патч-ноутов и патчера нет: проверки возвращают «патча нет».
    public Task<bool> CheckForUpdateAsync() => Task.FromResult(false);

    public PatchInfo? LatestPatch => null;

    public Task<bool> CheckPatchWhilePlayingAsync() => Task.FromResult(false);

    public void Shutdown() => _timer.Stop();

    /// <summary>
    /// Дев-инструмент: открывает экран в выбранном состоянии.
    /// Демо-процессы крутятся дальше с этой точки.
    /// </summary>
    public void DebugSetState(ClientState state)
    {
        _afterVerify = ClientState.Ready;
        // Each debug snapshot is built from scratch, so fields that are not set take their
        // defaults; Start then arms the timer, so a Downloading state set here keeps advancing
        // from 0.42.
        Start(state switch
        {
            ClientState.Update => new ClientSnapshot { State = state, Kind = DownloadKind.Update },
            ClientState.Downloading => new ClientSnapshot
            {
                State = state,
                Kind = DownloadKind.Update,
                Progress = 0.42,
                SpeedMBps = DefaultSpeedMBps,
            },
            ClientState.Paused => new ClientSnapshot
            {
                State = state,
                Kind = DownloadKind.Update,
                Progress = 0.42,
                SpeedMBps = DefaultSpeedMBps,
            },
            ClientState.Verifying => new ClientSnapshot { State = state, Progress = 0.2 },
            ClientState.Running => new ClientSnapshot
            {
                State = state,
                Session = TimeSpan.FromSeconds(754),
            },
            ClientState.Error => new ClientSnapshot
            {
                State = state,
                Kind = DownloadKind.Update,
                Progress = 0.64,
                SpeedMBps = DefaultSpeedMBps,
            },
            _ => new ClientSnapshot { State = state },
        });
    }

    private void Start(ClientSnapshot s)
    {
        if (s.State == ClientState.Downloading && s.SpeedMBps <= 0)
        {
            s = s with { SpeedMBps = DefaultSpeedMBps };
        }

        // Stopping first keeps a tick from the old state from firing and makes the timer restart
        // with the new interval; states mapped to zero stay stopped.
        _timer.Stop();
        Publish(s);
        _timer.Interval = s.State switch
        {
            ClientState.Downloading => TimeSpan.FromMilliseconds(250),
            ClientState.Verifying => TimeSpan.FromMilliseconds(120),
            ClientState.Launching => TimeSpan.FromMilliseconds(1500),
            ClientState.Running => TimeSpan.FromSeconds(1),
            _ => TimeSpan.Zero,
        };

        if (_timer.Interval > TimeSpan.Zero)
        {
            _timer.Start();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        var s = _snapshot;
        switch (s.State)
        {
            case ClientState.Downloading:
                {
                    var (enabled, mbps, _) = _settings();
                    // Speed is random in [28, 40) MB/s and is capped by the limit when it is
                    // enabled. At a rate of 34, an update gains 0.014 per 250 ms tick, about 72
                    // ticks or 18 s; an install gains 0.009, about 112 ticks. With a 10 MB/s
                    // limit, an update gains about 0.0041 per tick, about 61 s. A limit of 0
                    // leaves progress unchanged.
                    double speed = 28 + (_rng.NextDouble() * 12);
                    double rate = enabled ? Math.Min(speed, mbps) : speed;
                    double factor = s.Kind == DownloadKind.Install ? 0.009 : 0.014;
                    double progress = Math.Min(1, s.Progress + (factor * (rate / 34)));
                    if (progress >= 1)
                    {
                        // После скачивания — проверка файлов.
                        _afterVerify = ClientState.Ready;
                        Start(s with { State = ClientState.Verifying, Progress = 0 });
                    }
                    else
                    {
                        Publish(s with { Progress = progress, SpeedMBps = rate });
                    }

                    break;
                }

            case ClientState.Verifying:
                {
                    // 0.035 per 120 ms tick takes 29 ticks, roughly 3.5 s, to reach 1.
                    double progress = Math.Min(1, s.Progress + 0.035);
                    if (progress >= 1)
                    {
                        // With _afterVerify at Ready, Start picks a zero interval, and the timer
                        // stops.
                        Start(s with { State = _afterVerify, Progress = 0 });
                    }
                    else
                    {
                        Publish(s with { Progress = progress });
                    }

                    break;
                }

            case ClientState.Launching:
                // Launching lasts exactly one 1500 ms tick; the session clock restarts at zero and
                // then grows by one second per Running tick.
                Start(s with { State = ClientState.Running, Session = TimeSpan.Zero });
                // Only MinimizeToTray and Close produce a localized notification; any other action
                // raises nothing.
                switch (_settings().after)
                {
                    case AfterLaunchAction.MinimizeToTray:
                        Notification?.Invoke(this, Loc.Instance.Get("toastMin"));
                        break;
                    case AfterLaunchAction.Close:
                        Notification?.Invoke(this, Loc.Instance.Get("toastClose"));
                        break;
                }

                break;

            case ClientState.Running:
                Publish(s with { Session = s.Session + TimeSpan.FromSeconds(1) });
                break;

            default:
                // Stops the timer for a state that has no tick behaviour, in case a tick arrives
                // after such a state was published.
                _timer.Stop();
                break;
        }
    }

    private void Publish(ClientSnapshot s)
    {
        // The field is assigned before the event fires, so handlers that read Snapshot see the new
        // value.
        _snapshot = s;
        SnapshotChanged?.Invoke(this, s);
    }
}
