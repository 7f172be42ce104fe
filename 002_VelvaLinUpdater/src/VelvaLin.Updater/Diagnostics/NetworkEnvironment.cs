namespace VelvaLin.Updater.Diagnostics;

/// <summary>The machine's network as the diagnosis saw it; on a machine without internet the lists are simply empty.</summary>
public sealed record NetworkEnvironment
{
    public bool NetworkAvailable { get; init; }
    /// <summary>
    /// The list properties start empty instead of null, so a diagnosis that finds nothing can
    /// simply leave them unset.
    /// </summary>
    public IReadOnlyList<string> Adapters { get; init; } = [];

    /// <summary>Adapters whose name looks like a VPN. With Fortinet or Cisco the system proxy can be empty, so the proxy alone misleads.</summary>
    public IReadOnlyList<string> VpnAdapters { get; init; } = [];

    public IReadOnlyList<string> DnsServers { get; init; } = [];

    /// <summary>The system proxy: <c>http://proxy:8080</c> or <c>PAC: ...</c>.</summary>
    public string? Proxy { get; init; }
}

/// <summary>The whole diagnosis. <see cref="Checks"/> in the order of the targets; <see cref="SupportReport"/> writes it out.</summary>
public sealed record DiagnosticResult
{
    public required DateTimeOffset StartedUtc { get; init; }
    public required int DurationMs { get; init; }
    public required ConnectionVerdict Verdict { get; init; }

    /// <summary>Meaningful only while every target of one service fails; each target was tried on its own.</summary>
    public FailedStage BlockStage { get; init; }

    /// <summary>The machine clock minus a server's <c>Date</c>: our own servers' first, a reference site's otherwise.</summary>
    public int? ClockSkewSeconds { get; init; }

    public required NetworkEnvironment Network { get; init; }
    /// <summary>
    /// Required, unlike the environment lists. An entry's index matches the position of its target.
    /// </summary>
    public required IReadOnlyList<TargetCheck> Checks { get; init; }
}
