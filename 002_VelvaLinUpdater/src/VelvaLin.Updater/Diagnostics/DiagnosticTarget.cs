namespace VelvaLin.Updater.Diagnostics;

/// <summary>The target of one TCP/TLS/HTTP check.</summary>
/// <param name="ProbeBytes">The first bytes the HTTP stage reads. The default takes in a manifest of a few KB.</param>
public sealed record DiagnosticTarget(string Name, TargetKind Kind, Uri Probe, int ProbeBytes = 4096);

/// <summary>The outcome of the check of one target, stage by stage.</summary>
public sealed record TargetCheck
{
    public required DiagnosticTarget Target { get; init; }

    /// <summary>The stage that failed; <see cref="FailedStage.None"/> when all went well.</summary>
    public FailedStage FailedAt { get; init; }

    /// <summary>A readable account: <c>IOException: ...</c>, or the story of both connect attempts.</summary>
    public string? Error { get; init; }

    /// <summary>A name from the <c>SocketError</c> enum, as seen live: <c>HostNotFound</c> (11001), <c>ConnectionRefused</c> (10061), <c>TimedOut</c> (10060); at the TLS stage a <see cref="ConnectionDiagnostics.TlsKind"/> key.</summary>
    public string? ErrorKind { get; init; }

    /// <summary>
    /// Empty by default, so a check built without addresses reads as an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> Addresses { get; init; } = [];
    public bool SuspiciousDns { get; init; }

    public int? DnsMs { get; init; }
    public int? ConnectMs { get; init; }
    public int? TlsMs { get; init; }

    /// <summary><c>RemoteCertificateNameMismatch</c> / <c>RemoteCertificateChainErrors</c> / <c>RemoteCertificateNotAvailable</c>, the earliest first.</summary>
    public string? CertificateProblem { get; init; }

    public string? CertificateIssuer { get; init; }

    public int? HttpStatus { get; init; }
    /// <summary>
    /// Zero both when nothing was read and when the HTTP stage never ran. The type has no separate
    /// marker for either case.
    /// </summary>
    public long Bytes { get; init; }
    public int? HttpMs { get; init; }
    public DateTimeOffset? ServerDate { get; init; }

    /// <summary>
    /// Derived from FailedAt alone. A set Error or CertificateProblem does not by itself make a
    /// check fail.
    /// </summary>
    public bool Ok => FailedAt == FailedStage.None;
}
