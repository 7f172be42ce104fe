/*
 * Sends signed JSON reports to the launcher server over HTTPS, trying each configured endpoint in
 * order until one gives a 2xx or a permanent refusal. Launch reports are posted once in the
 * background and are lost if sending fails. Tracked events are first written to an on-disk queue.
 * FlushAsync then sends them in batches and removes a batch only after an endpoint settles it. All
 * send paths go through PostSignedAsync, which adds timestamp, nonce and signature headers. Every
 * TLS connection is checked by ValidateCertificate against the configured key pins. Consent is
 * read through a delegate on each Report, Track and FlushAsync call.
 */
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using VelvaLin.Updater.Reports;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Отправляет подписанные отчёты на сервер. Конечные точки пробуются по порядку —
/// если основной домен заблокирован провайдером, данные уходят через запасной.
/// Свой таймаут и без повторных попыток: телеметрия не должна заметно
/// растянуть выход из лаунчера, когда сети нет.
/// </summary>
public sealed class LauncherReporter : ILauncherReporter
{
    /// <summary>Потолок ожидания одного адреса: недоступный домен не должен надолго задерживать отправку.</summary>
    private static readonly TimeSpan EndpointTimeout = TimeSpan.FromSeconds(8);

    private readonly ReportsOptions _options;
    /// <summary>
    /// These three delegates are called on every send rather than read once, so a consent change or
    /// a new install id applies from the next report.
    /// </summary>
    private readonly Func<bool> _hasConsent;
    private readonly Func<string?> _installId;
    private readonly Func<string?> _downloadId;
    private readonly HttpClient _http;
    private readonly byte[] _key;
    private readonly EventQueue _queue;
    /// <summary>
    /// A gate with one slot. FlushAsync takes it with a zero wait, so a flush started while another
    /// runs returns at once instead of sending the same queued events twice.
    /// </summary>
    private readonly SemaphoreSlim _flushing = new(1, 1);

    /// <summary>Размер пачки событий за один запрос.</summary>
    private const int BatchSize = 50;

    /// <summary>
    /// queuePath falls back to DefaultQueuePath and downloadId to a delegate returning null. A
    /// SigningKey that is not valid Base64 makes FromBase64String throw, so construction fails.
    /// </summary>
    public LauncherReporter(ReportsOptions options, Func<bool> hasConsent, Func<string?> installId,
        string? queuePath = null, Func<string?>? downloadId = null)
    {
        _options = options;
        _hasConsent = hasConsent;
        _installId = installId;
        _downloadId = downloadId ?? (() => null);
        _queue = new EventQueue(queuePath ?? DefaultQueuePath);
        _key = Convert.FromBase64String(options.SigningKey);
        _http = new HttpClient(new SocketsHttpHandler
        {
            // короткий таймаут соединения: без него DPI-блокировка основного
            // домена заставила бы ждать полные восемь секунд впустую
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ValidateCertificate
            }
        })
        {
            // The limit applies per request, so each endpoint gets its own budget. Two endpoints
            // that never complete the connection cost about 5 + 5 seconds because of
            // ConnectTimeout, not 16.
            Timeout = EndpointTimeout
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"VelvaLin/{LauncherVersion}");
    }

    /// <summary>
    /// True only with at least one endpoint and a non-blank key. It does not check that the key
    /// decodes.
    /// </summary>
    public static bool IsConfigured(ReportsOptions options) =>
        options.Endpoints.Count > 0 && !string.IsNullOrWhiteSpace(options.SigningKey);

    /// <summary>Версия запущенного лаунчера из сборки точки входа.</summary>
    private static string LauncherVersion =>
        (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    public void Report(string eventName, string? gameServer = null)
    {
        // Consent is checked before the task is scheduled, so nothing is collected without it.
        if (!_hasConsent()) return;
        // В фоне: запуск игры и выход из лаунчера не ждут отправки
        _ = Task.Run(() => SendAsync(eventName, gameServer));
    }

    /// <summary>
    /// Builds one report with a fresh ReportId and serializes it once. The same bytes then go to
    /// each endpoint in turn. A null status (unreachable), 408, 429, 5xx or any other code moves on
    /// to the next endpoint. Exceptions, for example from fingerprint collection, are logged here
    /// because the caller discards the task.
    /// </summary>
    private async Task SendAsync(string eventName, string? gameServer)
    {
        try
        {
            var (machine, network, environment) = FingerprintCollector.Collect();
            var report = new LaunchReport
            {
                ReportId = Guid.NewGuid().ToString(),
                Event = eventName,
                InstallId = _installId() ?? string.Empty,
                LauncherVersion = LauncherVersion,
                GameServer = gameServer,
                DownloadId = _downloadId(),
                Machine = machine,
                Network = network,
                Environment = environment,
                System = CollectSystem()
            };
            var body = report.ToJsonBytes();

            foreach (var endpoint in _options.Endpoints)
            {
                var uri = new Uri(new Uri(endpoint.TrimEnd('/') + "/"), "api/launcher/report");
                var (status, _) = await PostSignedAsync(uri, body);
                if (status is >= 200 and < 300)
                {
                    Log.Information("Отчёт «{Event}» отправлен ({Host})", eventName, new Uri(endpoint).Host);
                    return;
                }
                if (IsPermanentRefusal(status))
                {
                    Log.Warning("Отчёт «{Event}» отклонён ({Host}: {Status})", eventName, new Uri(endpoint).Host, status);
                    return;
                }
            }
            Log.Warning("Отчёт «{Event}» не отправлен: ни один адрес не принял", eventName);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Отчёт «{Event}» не отправлен", eventName);
        }
    }

    /// <summary>
    /// A failure here leaves System null, and the report is still sent without it.
    /// </summary>
    private static LaunchReport.SystemInfo? CollectSystem()
    {
        try
        {
            var system = SystemInfoCollector.Collect();
            // The with-expression copies the collected record and adds spoof traces computed from
            // those same values.
            return system with { SpoofTraces = SpoofTraceCollector.Collect(system) };
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Характеристики компьютера для отчёта не собраны");
            return null;
        }
    }

    public static string DefaultQueuePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelvaLin", "telemetry-queue.jsonl");

    /// <summary>Записывает событие в очередь (durable) и запускает отправку в фоне.</summary>
    public void Track(LauncherEvent e)
    {
        if (!_hasConsent()) return;
        // When the write fails, no flush is started. Events already queued wait for the next Track
        // or FlushAsync.
        try { _queue.Enqueue(e); } catch (Exception ex) { Log.Warning(ex, "Телеметрия: событие «{Event}» не записано в очередь", e.Event); return; }
        _ = Task.Run(FlushAsync);
    }

    public async Task FlushAsync()
    {
        // A zero wait makes a concurrent call return false at once, so it never blocks.
        if (!_hasConsent() || !await _flushing.WaitAsync(0)) return;
        try
        {
            // Peek leaves events in the queue. If the process ends mid-send, the batch is sent
            // again later. Assuming Peek returns at most BatchSize events, 120 queued events go
            // out as 50, 50 and 20.
            while (true)
            {
                var batch = _queue.Peek(BatchSize);
                if (batch.Count == 0) return;
                var body = new LauncherEventBatch
                {
                    InstallId = _installId() ?? string.Empty,
                    LauncherVersion = LauncherVersion,
                    Events = batch,
                }.ToJsonBytes();

                var sent = false;
                foreach (var endpoint in _options.Endpoints)
                {
                    var uri = new Uri(new Uri(endpoint.TrimEnd('/') + "/"), "api/launcher/events");
                    if (await TrySendAsync(uri, body)) { sent = true; break; }
                }
                // When no endpoint settled the batch, its events stay queued and the loop stops,
                // so later batches are not tried either.
                if (!sent) { Log.Information("Телеметрия: {Count} событий ждут отправки", batch.Count); return; }
                // TrySendAsync also counts a permanent refusal as settled, so a refused batch is
                // removed and never resent.
                _queue.Remove(batch.Select(e => e.EventId));
                Log.Debug("Телеметрия: отправлено событий — {Count}", batch.Count);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Телеметрия: отправка не удалась");
        }
        finally { _flushing.Release(); }
    }

    /// <summary>
    /// Delivered is true on the first 2xx, with a Code only when the body holds a non-empty "code"
    /// string. It is also true with no code on a permanent 4xx. It is false only when no endpoint
    /// gave either.
    /// </summary>
    public async Task<SupportSendResult> SendSupportAsync(byte[] body)
    {
        foreach (var endpoint in _options.Endpoints)
        {
            var uri = new Uri(new Uri(endpoint.TrimEnd('/') + "/"), "api/launcher/support");
            var (status, responseBody) = await PostSignedAsync(uri, body);
            if (status is >= 200 and < 300)
            {
                try
                {
                    // A null body parses as an empty object, and a body that is not JSON is
                    // handled as an answer without a code.
                    using var doc = JsonDocument.Parse(responseBody ?? "{}");
                    if (doc.RootElement.TryGetProperty("code", out var codeEl) &&
                        codeEl.GetString() is { Length: > 0 } code)
                    {
                        Log.Information("Отчёт для поддержки принят ({Host}): {Code}", uri.Host, code);
                        return new SupportSendResult(code, true);
                    }
                }
                catch (JsonException) { }
                Log.Warning("Отчёт для поддержки: {Host} ответил без кода", uri.Host);
                return new SupportSendResult(null, true);
            }
            // 4xx (не 408/429) — постоянный отказ сервера (например, переполнение лимита):
            // запасные адреса дадут тот же ответ. Считаем отчёт обработанным.
            if (IsPermanentRefusal(status))
                return new SupportSendResult(null, true);
        }
        return new SupportSendResult(null, false);
    }

    private async Task<bool> TrySendAsync(Uri uri, byte[] body)
    {
        // 4xx (кроме 408/429) — постоянный отказ сервера: повторы и запасные
        // адреса бессмысленны, пробы тратятся впустую.
        var (status, _) = await PostSignedAsync(uri, body);
        // True means stop trying other endpoints: the server either accepted the batch or refused
        // it for good.
        return status is >= 200 and < 300 || IsPermanentRefusal(status);
    }

    /// <summary>4xx, кроме 408/429: сервер отказал окончательно, повтор и запасные адреса не помогут.</summary>
    private static bool IsPermanentRefusal(int? status) => status is >= 400 and < 500 and not (408 or 429);

    // POST с подписью и заголовками. Статус null = узел недоступен.
    private async Task<(int? Status, string? Body)> PostSignedAsync(Uri uri, byte[] body)
    {
        // Any HTTP answer, error codes included, returns its status and body. A null status means
        // no answer at all: name resolution, connect, TLS or pin failure, or timeout. Timestamp
        // and nonce are made per call, so each endpoint attempt for the same body carries a
        // different signature.
        try
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Guid.NewGuid().ToString("N");

            using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.Add(ReportSignature.TimestampHeader, timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture));
            request.Headers.Add(ReportSignature.NonceHeader, nonce);
            request.Headers.Add(ReportSignature.SignatureHeader, ReportSignature.Compute(_key, timestamp, nonce, body));

            using var response = await _http.SendAsync(request);
            // The body is read even on error statuses, but only SendSupportAsync uses it.
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) Log.Warning("Отчёт: {Host} ответил {Status}", uri.Host, (int)response.StatusCode);
            return ((int)response.StatusCode, responseBody);
        }
        catch (Exception ex)
        {
            Log.Warning("Отчёт: {Host} недоступен ({Error})", uri.Host, ex.Message);
            return (null, null);
        }
    }

    // Проверка по цепочке: какой-то сертификат в ней должен совпасть с отпечатком
    // открытого ключа — так закреп живёт заметно дольше одного бэкенда.
    private bool ValidateCertificate(object sender, X509Certificate? certificate,
        X509Chain? chain, SslPolicyErrors errors)
    {
        // Normal platform chain and host-name validation must pass first, and pinning only narrows
        // it further. With no pins configured, any certificate the platform accepts is allowed.
        if (errors != SslPolicyErrors.None) return false;
        if (_options.Pins.Count == 0) return true;
        // When pins exist, a missing chain cannot be matched, so it is rejected.
        if (chain is null) return false;

        foreach (var element in chain.ChainElements)
        {
            // The pin is Base64 of SHA-256 over the whole SPKI. A match on any chain element,
            // whether leaf, intermediate or root, accepts the connection.
            var spki = element.Certificate.PublicKey.ExportSubjectPublicKeyInfo(); // весь SPKI вместе с AlgorithmIdentifier, не голый ключ
            var pin = Convert.ToBase64String(SHA256.HashData(spki));
            if (_options.Pins.Contains(pin)) return true;
        }

        Log.Warning("Отчёт: сертификат сервера не совпал с закреплённым — соединение отклонено");
        return false;
    }
}
