// Stand-in for the game's servers: signed launcher reports, events and support requests (/api/launcher/*),
// the launcher content feed and the ping probe.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using VelvaLin.Updater.Diagnostics;
using VelvaLin.Updater.Reports;

namespace VelvaLin.Stubs;

/// <summary>
/// Checks the <c>X-Zallarex-*</c> signature the launcher puts on its reports (<see cref="ReportSignature"/>,
/// keyed with the Base64 <c>SigningKey</c> of api.json) and writes what arrived to the inbox folder.
/// </summary>
public sealed class ReportInbox
{
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);
    private const int MaxBodyBytes = 8 * 1024 * 1024;

    private readonly StubOptions _options;
    private readonly ILogger<ReportInbox> _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _seenNonces = new(StringComparer.Ordinal);
    private readonly HashSet<string> _issuedCodes = new(StringComparer.Ordinal);
    private (DateTime Stamp, byte[]? Key) _key;

    public ReportInbox(StubOptions options, ILogger<ReportInbox> log)
    {
        _options = options;
        _log = log;
    }

    /// <summary>The signing key of api.json, read again whenever the file changes.</summary>
    public byte[]? SigningKey()
    {
        var path = _options.ApiJsonPath;
        if (path is null || !File.Exists(path)) return null;
        var stamp = File.GetLastWriteTimeUtc(path);
        lock (_gate)
        {
            if (_key.Stamp == stamp) return _key.Key;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var key = doc.RootElement.EnumerateObject()
                    .Where(p => p.Name.Equals("SigningKey", StringComparison.OrdinalIgnoreCase) &&
                                p.Value.ValueKind == JsonValueKind.String)
                    .Select(p => Convert.FromBase64String(p.Value.GetString()!))
                    .FirstOrDefault();
                _key = (stamp, key is { Length: > 0 } ? key : null);
            }
            catch (Exception ex) when (ex is JsonException or FormatException or IOException)
            {
                _log.LogWarning("{Path}: no usable SigningKey ({Error})", path, ex.Message);
                _key = (stamp, null);
            }
            return _key.Key;
        }
    }

    public async Task<IResult> ReceiveAsync(HttpRequest request, string kind)
    {
        var context = request.HttpContext;
        if (request.ContentLength > MaxBodyBytes)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, context.RequestAborted);
        if (buffer.Length > MaxBodyBytes)
            return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
        var body = buffer.ToArray();

        if (SigningKey() is not { } key)
            return Results.Json(new { error = "no_signing_key" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        if (CheckSignature(request, key, body) is { } refusal)
        {
            _log.LogWarning("{Kind}: refused ({Reason})", kind, refusal);
            return Results.Json(new { error = refusal }, statusCode: StatusCodes.Status401Unauthorized);
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(body);
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return Results.BadRequest(new { error = "body_is_not_json" });
        }
        if (root.ValueKind != JsonValueKind.Object)
            return Results.BadRequest(new { error = "body_is_not_an_object" });

        string? code = null;
        if (kind == "support")
        {
            lock (_gate)
            {
                do code = SupportReportFile.NewCode(); while (!_issuedCodes.Add(code));
            }
        }

        var folder = Path.Combine(_options.InboxDirectory, kind);
        Directory.CreateDirectory(folder);
        var name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" +
                   (code ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4))) + ".json";
        var file = Path.Combine(folder, name);
        await File.WriteAllBytesAsync(file, body, context.RequestAborted);
        _log.LogInformation("{Kind}: {Bytes} bytes written to {File}", kind, body.Length, file);

        return kind switch
        {
            "support" => Results.Ok(new { code }),
            "events" => Results.Ok(new
            {
                accepted = root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array
                    ? events.GetArrayLength() : 0
            }),
            _ => Results.Ok(new { received = name })
        };
    }

    // null = signature good; otherwise the reason it is refused.
    private string? CheckSignature(HttpRequest request, byte[] key, byte[] body)
    {
        var tsText = request.Headers[ReportSignature.TimestampHeader].ToString();
        var nonce = request.Headers[ReportSignature.NonceHeader].ToString();
        var signature = request.Headers[ReportSignature.SignatureHeader].ToString();
        if (tsText.Length == 0 || nonce.Length == 0 || signature.Length == 0) return "signature_headers_missing";
        if (!long.TryParse(tsText, NumberStyles.None, CultureInfo.InvariantCulture, out var ts)) return "bad_timestamp";
        if (nonce.Length > 128) return "bad_nonce";

        byte[] given;
        try { given = Convert.FromBase64String(signature); }
        catch (FormatException) { return "bad_signature"; }
        var expected = Convert.FromBase64String(ReportSignature.Compute(key, ts, nonce, body));
        if (!CryptographicOperations.FixedTimeEquals(given, expected)) return "bad_signature";

        var now = DateTimeOffset.UtcNow;
        if (Math.Abs(now.ToUnixTimeSeconds() - ts) > MaxClockSkew.TotalSeconds) return "stale_timestamp";
        lock (_gate)
        {
            foreach (var old in _seenNonces.Where(n => n.Value < now - 2 * MaxClockSkew).Select(n => n.Key).ToList())
                _seenNonces.Remove(old);
            if (!_seenNonces.TryAdd(nonce, now)) return "replayed_nonce";
        }
        return null;
    }

    public static void Map(WebApplication app)
    {
        var inbox = app.Services.GetRequiredService<ReportInbox>();
        app.MapPost("/api/launcher/report", (HttpRequest r) => inbox.ReceiveAsync(r, "report"));
        app.MapPost("/api/launcher/events", (HttpRequest r) => inbox.ReceiveAsync(r, "events"));
        app.MapPost("/api/launcher/support", (HttpRequest r) => inbox.ReceiveAsync(r, "support"));

        // The content feed is read from its file on each request, so edits show without a restart.
        app.MapGet("/api/launcher/content", async (StubOptions options) =>
        {
            if (!File.Exists(options.ContentPath))
                return Results.Json(new { error = "no_content_file" }, statusCode: StatusCodes.Status503ServiceUnavailable);
            var bytes = await File.ReadAllBytesAsync(options.ContentPath);
            try { using var _ = JsonDocument.Parse(bytes); }
            catch (JsonException ex)
            {
                return Results.Json(new { error = "content_file_is_not_json", detail = ex.Message },
                    statusCode: StatusCodes.Status500InternalServerError);
            }
            return Results.Bytes(bytes, "application/json; charset=utf-8",
                lastModified: File.GetLastWriteTimeUtc(options.ContentPath));
        });

        app.MapMethods("/api/ping", ["GET", "HEAD"], () =>
            Results.Ok(new { ok = true, time = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
    }
}
