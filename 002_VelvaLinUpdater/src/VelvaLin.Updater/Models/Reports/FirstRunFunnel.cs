namespace VelvaLin.Updater.Reports;

/// <summary>
/// First-run funnel progress, kept in the launcher settings: when the first run started and the steps
/// already reached, in order. Installs that predate the funnel have none.
/// </summary>
public sealed class FunnelState
{
    /// <summary>When the first run started (UTC).</summary>
    public DateTimeOffset StartedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Steps already reached, in the order they were reached.</summary>
    public List<string> Steps { get; set; } = new();
}

/// <summary>
/// Marks the first-run steps (launch, consent, client found, first game start, …). Each step is
/// recorded once: the state is saved and, with the player's consent, a <c>funnel</c> event is tracked.
/// </summary>
public sealed class FirstRunFunnel
{
    private readonly FunnelState? _state;
    private readonly Action _save;
    private readonly Func<bool> _hasConsent;
    private readonly Action<LauncherEvent> _track;
    private readonly object _lock = new();

    /// <summary>A funnel that records nothing (demo mode, installs that predate the funnel).</summary>
    public static FirstRunFunnel Disabled { get; } = new(null, static () => { }, static () => false, static _ => { });

    /// <param name="state">Funnel progress from the settings; <see langword="null"/> disables the funnel.</param>
    /// <param name="save">Persists the settings that hold <paramref name="state"/>.</param>
    /// <param name="hasConsent">Whether events may be sent.</param>
    /// <param name="track">Where the step events go.</param>
    public FirstRunFunnel(FunnelState? state, Action save, Func<bool> hasConsent, Action<LauncherEvent> track)
    {
        _state = state;
        _save = save;
        _hasConsent = hasConsent;
        _track = track;
    }

    /// <summary>
    /// Records <paramref name="step"/> the first time it is reached; later calls do nothing.
    /// </summary>
    public void Mark(string step)
    {
        // A null state disables recording entirely. An empty or null step is ignored.
        if (_state is null || string.IsNullOrEmpty(step)) return;

        int order;
        lock (_lock)
        {
            // The check, add and save share one lock, so concurrent marks record a step once. The
            // order is its 1-based position: the third distinct step gets 3.
            if (_state.Steps.Contains(step, StringComparer.Ordinal)) return;
            _state.Steps.Add(step);
            order = _state.Steps.Count;
            _save();
        }

        // Consent is checked only after saving. A step reached without consent stays recorded and
        // is never sent later.
        if (!_hasConsent()) return;
        // Duration is measured from StartedAt and clamped at zero in case the clock moved
        // backwards.
        _track(LauncherEvent.Create("funnel") with
        {
            Kind = "first_run",
            Outcome = step,
            DurationMs = Math.Max(0, (long)(DateTimeOffset.UtcNow - _state.StartedAt).TotalMilliseconds),
            Details = new Dictionary<string, object?> { ["step"] = step, ["order"] = order },
        });
    }
}
