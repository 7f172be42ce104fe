namespace VelvaLin.Updater.Diagnostics;

/// <summary>The operator axis: what the probe concluded about the path between machine and servers.</summary>
public enum ConnectionVerdict
{
    /// <summary>Every target reached the server and the clock agrees.</summary>
    Ok,

    /// <summary>Some targets fail while others work.</summary>
    Partial,

    /// <summary>Nothing at all answers: no usable internet on this machine.</summary>
    NoInternet,

    /// <summary>The internet works, but the launcher hosts fail.</summary>
    ServersBlocked,

    /// <summary>The server hosts respond but the byte transfer stalls.</summary>
    ServersThrottled,

    /// <summary>
    /// Connections to known hosts are re-signed with a foreign certificate, for instance by an
    /// intercepting proxy, content filter or security suite.
    /// </summary>
    Interception,

    /// <summary>The machine clock disagrees with the server clock.</summary>
    ClockWrong,

    /// <summary>
    /// Server hosts are reachable but misbehave at a low layer while the internet itself (reference) works:
    /// a proxy, VPN or content filter on the path.
    /// </summary>
    ProxyOrVpn
}

/// <summary>What kind of endpoint a target represents.</summary>
public enum TargetKind
{
    Mirror,
    Argus,
    Support,
    Reference
}

/// <summary>
/// The layer where a target failed.
/// </summary>
public enum FailedStage
{
    /// <summary>Every stage passed.</summary>
    None,
    Dns,
    Connect,
    Tls,
    Http,
    Stalled
}
