/*
 * Runs ConnectionDiagnostics against raw TCP servers on loopback that write hand-made HTTP bytes,
 * and checks the per-target results and the overall verdict for a healthy server, refused ports, a
 * stalled body, a skewed Date header and an untrusted certificate. A theory then feeds Judge
 * hand-built check lists and expected verdicts without any network. The private LoopbackServer
 * accepts connections in a loop and, for each one, optionally wraps TLS. It then reads the request
 * head byte by byte up to the blank line and passes the stream to the test's serve delegate. Every
 * run is cancelled after Bound, so a hang fails the test instead of blocking the run.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using VelvaLin.Updater.Diagnostics;
using Xunit;

namespace VelvaLin.Tests;

public sealed class DiagnosticsTests
{
    /// <summary>
    /// Caps a whole diagnostic run; Run builds a cancellation source from this value.
    /// </summary>
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task AnsweringServers_GiveOneOkCheckPerTargetInOrder()
    {
        // Respond sends the 5-byte "hello" body, which is why each check must report 5 bytes.
        await using var server = new LoopbackServer((s, _) => Respond(s, DateTimeOffset.UtcNow, "hello"));
        // The mirror target goes through "localhost", so a DNS lookup happens and DnsMs is set;
        // both targets still resolve to 127.0.0.1. Checks come back in the same order as the
        // targets.
        var targets = new[]
        {
            new DiagnosticTarget("mirror", TargetKind.Mirror, new Uri($"http://localhost:{server.Port}/manifest.json"), 262_144),
            new DiagnosticTarget("Argus", TargetKind.Argus, server.Uri("/api/ping")),
        };

        var result = await Run(targets);

        Assert.Equal(ConnectionVerdict.Ok, result.Verdict);
        Assert.Equal(FailedStage.None, result.BlockStage);
        Assert.Equal(["mirror", "Argus"], result.Checks.Select(c => c.Target.Name));
        Assert.All(result.Checks, c =>
        {
            Assert.True(c.Ok, c.Error);
            Assert.Equal(200, c.HttpStatus);
            Assert.Equal(5, c.Bytes);
            Assert.Equal("127.0.0.1", c.Addresses[0]);
        });
        Assert.NotNull(result.Checks[0].DnsMs);
        // The Date header carries the current time, so the measured skew has to fall within ±5 s.
        Assert.InRange(result.ClockSkewSeconds!.Value, -5, 5);
    }

    [Fact]
    public async Task ClosedPorts_FailAtConnectWithConnectionRefused_AndMeanNoInternet()
    {
        // Each URL uses a port from FreePort with nothing listening, so both connects are refused,
        // and every target failing at connect yields NoInternet.
        var targets = new[]
        {
            new DiagnosticTarget("mirror", TargetKind.Mirror, new Uri($"http://127.0.0.1:{TestSupport.FreePort()}/manifest.json")),
            new DiagnosticTarget("reference", TargetKind.Reference, new Uri($"http://127.0.0.1:{TestSupport.FreePort()}/")),
        };

        var result = await Run(targets);

        Assert.Equal(ConnectionVerdict.NoInternet, result.Verdict);
        Assert.Equal(FailedStage.Connect, result.BlockStage);
        Assert.All(result.Checks, c =>
        {
            Assert.Equal(FailedStage.Connect, c.FailedAt);
            Assert.Equal(nameof(SocketError.ConnectionRefused), c.ErrorKind);
        });
    }

    [Fact]
    public async Task ServerThatStopsSending_IsStalled()
    {
        // The server promises 100000 bytes, sends 1000, then waits until the server stops. The
        // check must end as Stalled with 1000 bytes counted, and a stalled mirror yields
        // ServersThrottled.
        await using var server = new LoopbackServer(async (s, stop) =>
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n"), stop);
            await s.WriteAsync(new byte[1000], stop);
            await Task.Delay(Timeout.Infinite, stop);
        });

        var result = await Run([new DiagnosticTarget("mirror", TargetKind.Mirror, server.Uri(), 262_144)]);

        var check = Assert.Single(result.Checks);
        Assert.Equal(FailedStage.Stalled, check.FailedAt);
        Assert.Equal(1000, check.Bytes);
        Assert.Equal(ConnectionVerdict.ServersThrottled, result.Verdict);
    }

    [Fact]
    public async Task ServerDateFarFromLocalClock_IsClockWrong()
    {
        // The Date header is two hours behind, so the skew is about +7200 s; the asserted range
        // allows ±10 s. A positive sign means the local clock is ahead of the server.
        await using var server = new LoopbackServer((s, _) => Respond(s, DateTimeOffset.UtcNow.AddHours(-2), "{}"));

        var result = await Run([new DiagnosticTarget("mirror", TargetKind.Mirror, server.Uri())]);

        Assert.Equal(ConnectionVerdict.ClockWrong, result.Verdict);
        Assert.InRange(result.ClockSkewSeconds!.Value, 7190, 7210);
    }

    [Fact]
    public async Task ForeignCertificate_FailsTlsAsUntrusted_AndIsInterception()
    {
        // The self-signed certificate is valid from a day ago to a day ahead and is named
        // localhost. Only the chain can fail, which is why the recorded problem is
        // RemoteCertificateChainErrors.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        await using var server = new LoopbackServer((s, _) => Respond(s, DateTimeOffset.UtcNow, "hello"), certificate);

        // HTTPS on "localhost" matches the certificate name, so the failure is about trust and not
        // about the name.
        var result = await Run([new DiagnosticTarget("mirror", TargetKind.Mirror, new Uri($"https://localhost:{server.Port}/"))]);

        var check = Assert.Single(result.Checks);
        Assert.Equal(FailedStage.Tls, check.FailedAt);
        Assert.Equal("untrusted", check.ErrorKind);
        Assert.Equal(nameof(SslPolicyErrors.RemoteCertificateChainErrors), check.CertificateProblem);
        Assert.Equal(ConnectionVerdict.Interception, result.Verdict);
    }

    /// <summary>Checks written as <c>kind:stage[:errorKind|status]</c>, separated by spaces.</summary>
    [Theory]
    [InlineData("Mirror:None Reference:None", 0, ConnectionVerdict.Ok)]
    [InlineData("Mirror:None Reference:None", -600, ConnectionVerdict.ClockWrong)]
    [InlineData("Mirror:Tls:name Reference:None", 0, ConnectionVerdict.Interception)]
    [InlineData("Mirror:Connect Reference:Dns", 0, ConnectionVerdict.NoInternet)]
    [InlineData("Mirror:Connect Argus:None Reference:None", 0, ConnectionVerdict.Partial)]
    [InlineData("Mirror:None Reference:Dns", 0, ConnectionVerdict.Partial)]
    [InlineData("Mirror:Stalled Argus:None Reference:None", 0, ConnectionVerdict.ServersThrottled)]
    [InlineData("Mirror:Connect Argus:Dns Reference:None", 0, ConnectionVerdict.ServersBlocked)]
    [InlineData("Mirror:Http:403 Reference:None", 0, ConnectionVerdict.ServersBlocked)]
    [InlineData("Mirror:Tls:reset Argus:Http Reference:None", 0, ConnectionVerdict.ProxyOrVpn)]
    [InlineData("Mirror:Tls:reset Argus:Http Reference:Dns", 0, ConnectionVerdict.ServersBlocked)]
    public void Verdict_FollowsTheChecks(string checks, int skew, ConnectionVerdict expected)
    {
        // Each space-separated spec becomes one check. For example, "Mirror:Http:403" gives kind
        // Mirror, stage Http, status 403 and no error kind, while "Mirror:Tls:reset" gives error
        // kind "reset".
        var list = checks.Split(' ').Select(spec =>
        {
            var parts = spec.Split(':');
            var kind = Enum.Parse<TargetKind>(parts[0]);
            return new TargetCheck
            {
                Target = new DiagnosticTarget(parts[0], kind, new Uri("http://127.0.0.1/")),
                FailedAt = Enum.Parse<FailedStage>(parts[1]),
                ErrorKind = parts.Length > 2 && !int.TryParse(parts[2], out _) ? parts[2] : null,
                HttpStatus = parts.Length > 2 && int.TryParse(parts[2], out var status) ? status : null,
            };
        }).ToList();

        // Judge is static and sees only the checks and the skew. With all checks ok, a skew of
        // -600 already yields ClockWrong.
        Assert.Equal(expected, ConnectionDiagnostics.Judge(list, skew));
    }

    private static async Task<DiagnosticResult> Run(IReadOnlyList<DiagnosticTarget> targets)
    {
        using var cts = new CancellationTokenSource(Bound);
        return await new ConnectionDiagnostics().RunAsync(targets, cts.Token);
    }

    /// <summary>
    /// The response is HTTP/1.1 200 with an RFC 1123 Date, a Content-Length and Connection: close.
    /// For the body "{}", Content-Length is 2.
    /// </summary>
    private static async Task Respond(Stream stream, DateTimeOffset date, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 200 OK\r\nDate: {date:r}\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
        await stream.WriteAsync(bytes);
    }

    /// <summary>Loopback HTTP(S) server: reads a request head, then lets <c>serve</c> answer.</summary>
    private sealed class LoopbackServer : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose; Port reads the chosen port back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Cancelling this source ends both the accept loop and any pending reads in the handlers.
        /// </summary>
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;

        public LoopbackServer(Func<Stream, CancellationToken, Task> serve, X509Certificate2? certificate = null)
        {
            _listener.Start();
            // The accept loop ends when AcceptTcpClientAsync is cancelled; DisposeAsync awaits
            // that ending.
            _loop = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    // Each connection runs on its own task, so a serve delegate that never returns
                    // does not block the next accept.
                    _ = Task.Run(async () =>
                    {
                        using var connection = client;
                        try
                        {
                            Stream stream = client.GetStream();
                            // With a certificate, the server completes a TLS handshake first, and
                            // the rest of the exchange goes over the SslStream.
                            if (certificate is not null)
                            {
                                var ssl = new SslStream(stream);
                                await ssl.AuthenticateAsServerAsync(certificate);
                                stream = ssl;
                            }
                            // The head is read one byte at a time until its last four bytes are
                            // CRLF CRLF or the stream ends, so nothing after the head is consumed
                            // before serve runs.
                            var head = new List<byte>();
                            var one = new byte[1];
                            while (!head.TakeLast(4).SequenceEqual("\r\n\r\n"u8.ToArray())
                                && await stream.ReadAsync(one, _stop.Token) == 1)
                                head.Add(one[0]);
                            // The cancellation token is passed on, so delegates that wait, such as
                            // the stalling one, stop on dispose.
                            await serve(stream, _stop.Token);
                        }
                        catch (Exception) when (_stop.IsCancellationRequested || certificate is not null)
                        {
                            // Stopped, or the client refused the certificate.
                        }
                    });
                }
            });
        }

        /// <summary>
        /// The port is read from the bound listener, so it is only meaningful after Start in the
        /// constructor.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Uses the IP literal, so unlike "localhost" targets, these need no name lookup; the
        /// default path is the manifest.
        /// </summary>
        public Uri Uri(string path = "/manifest.json") => new($"http://127.0.0.1:{Port}{path}");

        public async ValueTask DisposeAsync()
        {
            // Cancel first so the accept loop and handlers stop, then stop the listener.
            // ContinueWith awaits the loop without rethrowing its cancellation.
            _stop.Cancel();
            _listener.Stop();
            await _loop.ContinueWith(_ => { });
        }
    }
}
