namespace VelvaLin.Updater.Diagnostics;

/// <summary>Bir TCP/TLS/HTTP denetiminin izlediği hedef.</summary>
/// <param name="ProbeBytes">HTTP denetiminde alınan ilk bayt. Manifesti (birkaç KB) erken okur.</param>
public sealed record DiagnosticTarget(string Name, TargetKind Kind, Uri Probe, int ProbeBytes = 4096);

/// <summary>Bir hedefe yapılan denetimin dökümü. Sıra ve eşik için bkz. C-37.</summary>
public sealed record TargetCheck
{
    public required DiagnosticTarget Target { get; init; }

    /// <summary>Hangi aşama patladı. <see cref="FailedStage.None"/> = her şey yolunda.</summary>
    public FailedStage FailedAt { get; init; }

    /// <summary>İnsan okur döküm: <c>IOException: ...</c> ya da iki kere denemenin hikâyesi.</summary>
    public string? Error { get; init; }

    /// <summary>Bkz. C-41. <c>.NET SocketException</c> enum'undan, canlı gözlendi: <c>HostNotFound</c> (11001), <c>ConnectionRefused</c> (10061), <c>TimedOut</c> (10060).</summary>
    public string? ErrorKind { get; init; }

    public IReadOnlyList<string> Addresses { get; init; } = [];
    public bool SuspiciousDns { get; init; }

    public int? DnsMs { get; init; }
    public int? ConnectMs { get; init; }
    public int? TlsMs { get; init; }

    /// <summary>Bkz. C-40. <c>RemoteCertificateNameMismatch</c> / <c>RemoteCertificateChainErrors</c> / <c>RemoteCertificateNotAvailable</c>, en çok önce gelenden.</summary>
    public string? CertificateProblem { get; init; }

    public string? CertificateIssuer { get; init; }

    public int? HttpStatus { get; init; }
    public long Bytes { get; init; }
    public int? HttpMs { get; init; }
    public DateTimeOffset? ServerDate { get; init; }

    public bool Ok => FailedAt == FailedStage.None;
}
