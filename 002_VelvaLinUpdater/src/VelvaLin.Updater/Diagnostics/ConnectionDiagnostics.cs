using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace VelvaLin.Updater.Diagnostics;

/// <summary>
/// Connection diagnosis for the support flow: probes every target stage by stage (DNS, TCP, TLS for https,
/// an HTTP GET of up to <see cref="DiagnosticTarget.ProbeBytes"/>) and concludes a <see cref="ConnectionVerdict"/>.
/// </summary>
/// <remarks>
/// Every stage is timed and reported separately, so the probe talks to the sockets itself rather than through
/// <see cref="HttpClient"/>, and it never goes through the system proxy: the proxy is reported in
/// <see cref="NetworkEnvironment.Proxy"/> instead.
/// </remarks>
public sealed class ConnectionDiagnostics
{
    /// <summary>Limit of a name lookup.</summary>
    internal static readonly TimeSpan DnsTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Limit of one TCP connect attempt.</summary>
    internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Limit of the TLS handshake.</summary>
    internal static readonly TimeSpan TlsTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Limit for the status line and headers after the request went out.</summary>
    internal static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Silence in the body longer than this is a stall.</summary>
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(3);

    /// <summary>A body still flowing after this long is cut off: slow, but not stalled.</summary>
    internal static readonly TimeSpan TransferLimit = TimeSpan.FromSeconds(10);

    /// <summary>A skew of the machine clock beyond this makes the verdict <see cref="ConnectionVerdict.ClockWrong"/>.</summary>
    internal const int ClockSkewLimitSeconds = 300;

    /// <summary>Connect attempts per target (the first addresses of the lookup).</summary>
    private const int ConnectAttempts = 2;

    private const int MaxHeaderBytes = 64 * 1024;

    /// <summary>Names of adapters that look like VPN clients (name or description).</summary>
    private static readonly Regex VpnName = new(
        @"vpn|wireguard|wintun|fortinet|forticlient|anyconnect|globalprotect|pangp|nordlynx|zerotier|hamachi|radmin|tailscale|amnezia|softether|\btap\b|\btun\d*\b|\bwg\d+\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Well-known public sites that tell "no internet" from "our servers are blocked". Small answers; the probe
    /// reads no more than the default <see cref="DiagnosticTarget.ProbeBytes"/>.
    /// </summary>
    public static IReadOnlyList<DiagnosticTarget> ReferenceTargets { get; } =
    [
        new("Reference www.google.com", TargetKind.Reference, new Uri("https://www.google.com/generate_204")),
        new("Reference ya.ru", TargetKind.Reference, new Uri("https://ya.ru/")),
        new("Reference www.cloudflare.com", TargetKind.Reference, new Uri("https://www.cloudflare.com/cdn-cgi/trace")),
    ];

    /// <summary>
    /// Probes all targets in parallel and returns one <see cref="TargetCheck"/> per target, in the order given,
    /// with the network environment and the verdict.
    /// </summary>
    public async Task<DiagnosticResult> RunAsync(IReadOnlyList<DiagnosticTarget> targets, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(targets);

        var startedUtc = DateTimeOffset.UtcNow;
        var started = Stopwatch.GetTimestamp();

        var environment = Task.Run(() => CollectEnvironment(targets), ct);
        var probes = await Task.WhenAll(targets.Select(t => CheckAsync(t, ct))).ConfigureAwait(false);
        var network = await environment.ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var checks = probes.Select(p => p.Check).ToList();
        var skew = ClockSkew(probes);
        return new DiagnosticResult
        {
            StartedUtc = startedUtc,
            DurationMs = Ms(started),
            Verdict = Judge(checks, skew),
            BlockStage = BlockStage(checks),
            ClockSkewSeconds = skew,
            Network = network,
            Checks = checks,
        };
    }

    /// <summary>
    /// The verdict, in order of weight: a wrong clock explains everything else; then all well; a foreign
    /// certificate; nothing reachable at all; then what fails among our own servers.
    /// </summary>
    internal static ConnectionVerdict Judge(IReadOnlyList<TargetCheck> checks, int? skewSeconds)
    {
        if (skewSeconds is { } skew && Math.Abs(skew) > ClockSkewLimitSeconds)
            return ConnectionVerdict.ClockWrong;
        if (checks.All(c => c.Ok))
            return ConnectionVerdict.Ok;
        if (checks.Any(c => c.FailedAt == FailedStage.Tls && c.ErrorKind is TlsKind.Name or TlsKind.Untrusted))
            return ConnectionVerdict.Interception;
        if (checks.All(c => c.FailedAt is FailedStage.Dns or FailedStage.Connect))
            return ConnectionVerdict.NoInternet;

        var servers = checks.Where(c => c.Target.Kind != TargetKind.Reference).ToList();
        var failed = servers.Where(c => !c.Ok).ToList();
        if (failed.Count == 0)
            return ConnectionVerdict.Partial;
        if (failed.All(c => c.FailedAt == FailedStage.Stalled))
            return ConnectionVerdict.ServersThrottled;
        if (failed.Count < servers.Count)
            return ConnectionVerdict.Partial;

        // All our servers fail. Reached, but broken below HTTP while the reference sites work: something on the path.
        var internetWorks = checks.Any(c => c.Target.Kind == TargetKind.Reference && c.Ok);
        var lowLayer = failed.Any(c => c.FailedAt == FailedStage.Tls
            || (c.FailedAt == FailedStage.Http && c.HttpStatus is null));
        return internetWorks && lowLayer ? ConnectionVerdict.ProxyOrVpn : ConnectionVerdict.ServersBlocked;
    }

    /// <summary>
    /// The stage where a whole service (every target of one kind of ours) fails, the most common one when they
    /// differ; <see cref="FailedStage.None"/> while every service has a working target.
    /// </summary>
    internal static FailedStage BlockStage(IReadOnlyList<TargetCheck> checks) =>
        checks.Where(c => c.Target.Kind != TargetKind.Reference)
            .GroupBy(c => c.Target.Kind)
            .Where(g => g.All(c => !c.Ok))
            .SelectMany(g => g)
            .GroupBy(c => c.FailedAt)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .Select(g => g.Key)
            .FirstOrDefault();

    /// <summary>The machine clock minus the server's <c>Date</c>, from our servers first (mirror, API, support), then a reference site.</summary>
    private static int? ClockSkew(IReadOnlyList<Probe> probes) =>
        probes.Where(p => p.SkewSeconds is not null)
            .OrderBy(p => p.Check.Target.Kind)
            .Select(p => p.SkewSeconds)
            .FirstOrDefault();

    private sealed record Probe(TargetCheck Check, int? SkewSeconds = null);

    /// <summary>Short <see cref="TargetCheck.ErrorKind"/> keys of the TLS stage (the <c>sup_check_tls_&lt;kind&gt;</c> texts).</summary>
    internal static class TlsKind
    {
        /// <summary>The certificate is for another name.</summary>
        public const string Name = "name";
        /// <summary>The certificate chain is not trusted: a foreign or self-signed issuer.</summary>
        public const string Untrusted = "untrusted";
        /// <summary>The certificate is expired or not yet valid (often the machine clock).</summary>
        public const string Expired = "expired";
        /// <summary>The server gave no certificate.</summary>
        public const string NoCertificate = "nocert";
        /// <summary>No common protocol version or cipher.</summary>
        public const string Protocol = "protocol";
        /// <summary>The connection was closed or reset during the handshake.</summary>
        public const string Reset = "reset";
        /// <summary>The handshake did not finish in time.</summary>
        public const string Timeout = "timeout";
        /// <summary>Anything else.</summary>
        public const string Other = "other";
    }

    private static async Task<Probe> CheckAsync(DiagnosticTarget target, CancellationToken ct)
    {
        var uri = target.Probe;
        var host = uri.IdnHost;
        var check = new TargetCheck { Target = target };

        // DNS.
        IPAddress[] addresses;
        if (IPAddress.TryParse(host, out var literal))
        {
            addresses = [literal];
            check = check with { Addresses = [literal.ToString()] };
        }
        else
        {
            var dnsStarted = Stopwatch.GetTimestamp();
            try
            {
                addresses = await WithTimeout(c => Dns.GetHostAddressesAsync(host, c), DnsTimeout, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return Failed(check with { DnsMs = Ms(dnsStarted) }, FailedStage.Dns, Describe(ex), KindOf(ex));
            }

            check = check with
            {
                DnsMs = Ms(dnsStarted),
                Addresses = addresses.Select(a => a.ToString()).ToList(),
                SuspiciousDns = IsPublicName(host) && addresses.Any(IsPrivate),
            };
            if (addresses.Length == 0)
                return Failed(check, FailedStage.Dns, "Имя не разрешилось ни в один адрес.", nameof(SocketError.HostNotFound));
        }

        // TCP: at most two addresses; the story of both goes into Error when neither connects.
        var connectStarted = Stopwatch.GetTimestamp();
        Socket? socket = null;
        var attempts = new List<string>();
        string? connectKind = null;
        foreach (var address in addresses.Take(ConnectAttempts))
        {
            Socket? candidate = null;
            try
            {
                var attempt = candidate = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                await WithTimeout(
                    async c => { await attempt.ConnectAsync(new IPEndPoint(address, uri.Port), c).ConfigureAwait(false); return true; },
                    ConnectTimeout, ct).ConfigureAwait(false);
                socket = candidate;
                // The report gives the first address as the one connected to.
                check = check with { Addresses = [address.ToString(), .. check.Addresses.Where(a => a != address.ToString())] };
                break;
            }
            catch (Exception ex)
            {
                candidate?.Dispose();
                if (ct.IsCancellationRequested)
                    throw;
                attempts.Add(address + ": " + Describe(ex));
                connectKind = KindOf(ex);
            }
        }
        check = check with { ConnectMs = Ms(connectStarted) };
        if (socket is null)
            return Failed(check, FailedStage.Connect, string.Join("; ", attempts), connectKind);

        Stream stream = new NetworkStream(socket, ownsSocket: true);
        try
        {
            // TLS for https.
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
                stream = ssl;
                var policy = SslPolicyErrors.None;
                var chainStatus = X509ChainStatusFlags.NoError;
                string? issuer = null;
                var options = new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                    RemoteCertificateValidationCallback = (_, certificate, chain, errors) =>
                    {
                        issuer = certificate?.Issuer;
                        policy = errors;
                        foreach (var status in chain?.ChainStatus ?? Array.Empty<X509ChainStatus>())
                            chainStatus |= status.Status;
                        return errors == SslPolicyErrors.None;
                    },
                };

                var tlsStarted = Stopwatch.GetTimestamp();
                try
                {
                    await WithTimeout(
                        async c => { await ssl.AuthenticateAsClientAsync(options, c).ConfigureAwait(false); return true; },
                        TlsTimeout, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (!ct.IsCancellationRequested)
                {
                    check = check with
                    {
                        TlsMs = Ms(tlsStarted),
                        CertificateIssuer = issuer,
                        CertificateProblem = CertificateProblem(policy),
                    };
                    return Failed(check, FailedStage.Tls, Describe(ex), TlsKindOf(ex, policy, chainStatus));
                }
                check = check with { TlsMs = Ms(tlsStarted), CertificateIssuer = issuer };
            }

            // HTTP.
            return await HttpAsync(check, stream, ct).ConfigureAwait(false);
        }
        finally
        {
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<Probe> HttpAsync(TargetCheck check, Stream stream, CancellationToken ct)
    {
        var uri = check.Target.Probe;
        var limit = Math.Max(0, check.Target.ProbeBytes);
        var started = Stopwatch.GetTimestamp();
        var buffer = new byte[16 * 1024];
        long bytes = 0;

        try
        {
            var request = Encoding.ASCII.GetBytes(
                $"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {HostHeader(uri)}\r\nUser-Agent: VelvaLin-Diagnostics\r\n" +
                "Accept: */*\r\nAccept-Encoding: identity\r\nConnection: close\r\n\r\n");

            // Status line and headers, within ResponseTimeout in all.
            var head = new MemoryStream();
            var (headEnd, headFailure) = await WithTimeout(async c =>
            {
                await stream.WriteAsync(request, c).ConfigureAwait(false);
                int end;
                while ((end = HeaderEnd(head)) < 0)
                {
                    if (head.Length > MaxHeaderBytes)
                        return (end, "Слишком длинные заголовки ответа.");
                    var read = await stream.ReadAsync(buffer, c).ConfigureAwait(false);
                    if (read == 0)
                        return (end, "Сервер закрыл соединение, не ответив.");
                    head.Write(buffer, 0, read);
                }
                return (end, (string?)null);
            }, ResponseTimeout, ct).ConfigureAwait(false);
            if (headFailure is not null)
                return Failed(check with { HttpMs = Ms(started) }, FailedStage.Http, headFailure, null);
            var receivedAt = DateTimeOffset.UtcNow;

            var raw = head.ToArray();
            var (status, contentLength, date) = ParseHead(Encoding.Latin1.GetString(raw, 0, headEnd));
            int? skew = date is { } d ? (int)Math.Round((receivedAt - d).TotalSeconds) : null;
            check = check with { HttpStatus = status, ServerDate = date };
            if (status is null)
                return Failed(check with { HttpMs = Ms(started) }, FailedStage.Http, "Ответ не похож на HTTP.", null) with { SkewSeconds = skew };
            if (status >= 400)
                return Failed(check with { HttpMs = Ms(started) }, FailedStage.Http, $"HTTP {status}", null) with { SkewSeconds = skew };

            // Body: up to ProbeBytes, or the whole of a shorter body; 204 and 304 carry none.
            var wanted = status is 204 or 304 ? 0 : contentLength is { } length ? Math.Min(limit, length) : limit;
            bytes = Math.Min(wanted, raw.Length - headEnd - 4);
            while (bytes < wanted && Stopwatch.GetElapsedTime(started) < TransferLimit)
            {
                int read;
                try
                {
                    read = await WithTimeout(c => stream.ReadAsync(buffer, c).AsTask(), StallTimeout, ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    check = check with { Bytes = bytes, HttpMs = Ms(started) };
                    return Failed(check, FailedStage.Stalled,
                        $"Передача встала: {StallTimeout.TotalSeconds:0} с без данных после {bytes} байт.",
                        nameof(SocketError.TimedOut)) with { SkewSeconds = skew };
                }
                if (read == 0)
                {
                    if (contentLength is null)
                        break;
                    check = check with { Bytes = bytes, HttpMs = Ms(started) };
                    return Failed(check, FailedStage.Http, $"Соединение закрыто после {bytes} из {contentLength} байт.", null)
                        with { SkewSeconds = skew };
                }
                bytes += read;
            }

            return new Probe(check with { Bytes = Math.Min(bytes, wanted), HttpMs = Ms(started) }, skew);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Failed(check with { Bytes = bytes, HttpMs = Ms(started) }, FailedStage.Http, Describe(ex), KindOf(ex));
        }
    }

    /// <summary>Index of the blank line closing the headers, or -1.</summary>
    private static int HeaderEnd(MemoryStream head) =>
        head.GetBuffer().AsSpan(0, (int)head.Length).IndexOf("\r\n\r\n"u8);

    private static (int? Status, long? ContentLength, DateTimeOffset? Date) ParseHead(string head)
    {
        var lines = head.Split("\r\n");
        var statusLine = lines[0].Split(' ', 3);
        int? status = statusLine.Length >= 2
            && statusLine[0].StartsWith("HTTP/", StringComparison.Ordinal)
            && int.TryParse(statusLine[1], NumberStyles.None, CultureInfo.InvariantCulture, out var code)
                ? code : null;

        long? contentLength = null;
        DateTimeOffset? date = null;
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
                continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length))
                contentLength = length;
            else if (name.Equals("Date", StringComparison.OrdinalIgnoreCase)
                && DateTimeOffset.TryParseExact(value, "r", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out var parsed))
                date = parsed;
        }
        return (status, contentLength, date);
    }

    private static string HostHeader(Uri uri)
    {
        var host = uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.IdnHost + "]" : uri.IdnHost;
        return uri.IsDefaultPort ? host : host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Earliest first: a name mismatch, then a chain error, then no certificate.</summary>
    private static string? CertificateProblem(SslPolicyErrors errors) =>
        errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? nameof(SslPolicyErrors.RemoteCertificateNameMismatch)
        : errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors) ? nameof(SslPolicyErrors.RemoteCertificateChainErrors)
        : errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) ? nameof(SslPolicyErrors.RemoteCertificateNotAvailable)
        : null;

    private static string TlsKindOf(Exception ex, SslPolicyErrors policy, X509ChainStatusFlags chain)
    {
        if (policy.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
            return TlsKind.Name;
        if (policy.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors))
            return (chain & (X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested)) != 0
                && (chain & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) == 0
                ? TlsKind.Expired : TlsKind.Untrusted;
        if (policy.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            return TlsKind.NoCertificate;
        if (ex is TimeoutException)
            return TlsKind.Timeout;
        if (ex is AuthenticationException && ex.InnerException is not (IOException or SocketException))
            return TlsKind.Protocol;
        if (KindOf(ex) is not null || ex is IOException || ex.InnerException is IOException)
            return TlsKind.Reset;
        return TlsKind.Other;
    }

    /// <summary>A name that should resolve to a public address (not an intranet or machine-local name).</summary>
    private static bool IsPublicName(string host) =>
        host.Contains('.')
        && !host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        && !host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
        && !host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
        && !host.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)
        && !host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
        && !host.EndsWith(".home.arpa", StringComparison.OrdinalIgnoreCase);

    /// <summary>Private, loopback, link-local or unspecified: what DNS blocking answers with.</summary>
    private static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal;

        var b = address.GetAddressBytes();
        return b[0] == 10 || b[0] == 0
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    private static NetworkEnvironment CollectEnvironment(IReadOnlyList<DiagnosticTarget> targets)
    {
        var available = false;
        var adapters = new List<string>();
        var vpn = new List<string>();
        var dns = new List<string>();
        // The environment only annotates the report: a platform that refuses a query leaves that part empty.
        try
        {
            available = NetworkInterface.GetIsNetworkAvailable();
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                var label = adapter.Description == adapter.Name || string.IsNullOrEmpty(adapter.Description)
                    ? adapter.Name : $"{adapter.Name} ({adapter.Description})";
                adapters.Add(label);
                if (VpnName.IsMatch(adapter.Name) || VpnName.IsMatch(adapter.Description))
                    vpn.Add(label);
                foreach (var server in adapter.GetIPProperties().DnsAddresses)
                {
                    var text = server.ToString();
                    if (!dns.Contains(text))
                        dns.Add(text);
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or InvalidOperationException or IOException)
        {
        }

        return new NetworkEnvironment
        {
            NetworkAvailable = available,
            Adapters = adapters,
            VpnAdapters = vpn,
            DnsServers = dns,
            Proxy = SystemProxy(targets),
        };
    }

    /// <summary>The system proxy for public traffic: a PAC script address, or the proxy chosen for a reference site.</summary>
    private static string? SystemProxy(IReadOnlyList<DiagnosticTarget> targets)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var settings = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Internet Settings");
                if (settings?.GetValue("AutoConfigURL") is string pac && pac.Length > 0)
                    return "PAC: " + pac;
            }

            var probe = targets.FirstOrDefault(t => t.Kind == TargetKind.Reference)?.Probe
                ?? ReferenceTargets[0].Probe;
            var proxy = HttpClient.DefaultProxy;
            if (proxy.IsBypassed(probe))
                return null;
            var via = proxy.GetProxy(probe);
            return via is null || via == probe ? null : via.GetLeftPart(UriPartial.Authority);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException
            or System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    private static async Task<T> WithTimeout<T>(Func<CancellationToken, Task<T>> action, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            return await action(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (cts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new TimeoutException($"Нет ответа дольше {timeout.TotalSeconds:0} с.", ex);
        }
    }

    private static Probe Failed(TargetCheck check, FailedStage stage, string error, string? kind) =>
        new(check with { FailedAt = stage, Error = error, ErrorKind = kind });

    private static string Describe(Exception ex) =>
        ex.InnerException is { } inner && ex is not TimeoutException
            ? $"{ex.GetType().Name}: {ex.Message} ({inner.GetType().Name}: {inner.Message})"
            : $"{ex.GetType().Name}: {ex.Message}";

    /// <summary>The <see cref="SocketError"/> name in the exception chain; <c>TimedOut</c> for a stage timeout.</summary>
    private static string? KindOf(Exception? ex)
    {
        for (; ex is not null; ex = ex.InnerException)
        {
            if (ex is SocketException socket)
                return socket.SocketErrorCode.ToString();
            if (ex is TimeoutException)
                return nameof(SocketError.TimedOut);
        }
        return null;
    }

    private static int Ms(long startedTimestamp) =>
        (int)Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
}
