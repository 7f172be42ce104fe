/*
 * Sends JSON requests to the launcher server and turns each reply into either a typed value or an
 * ApiException. Every public call builds its message in CreateRequest, passes it through
 * SendAsync, which lets only success statuses through, and, where a result is expected,
 * deserializes it in ReadAsync. The Bearer token is shared state: SetAccessToken and ClearToken
 * change it, and every request built afterwards carries the new value.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VelvaLin.Core.Services.Reports;
using Serilog;

namespace VelvaLin.Core.Services.ApiClient;

/// <summary>
/// HTTP-клиент сервера лаунчера: JSON через System.Text.Json (имена полей задают
/// <c>[JsonPropertyName]</c> моделей), Bearer-токен после входа, любой не-2xx ответ —
/// <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient : IApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    /// <summary>
    /// Declared volatile, so a token set on one thread is seen by requests built on another without
    /// a lock.
    /// </summary>
    private volatile string? _accessToken;

    /// <param name="http">Клиент с адресом сервера в <see cref="HttpClient.BaseAddress"/>.</param>
    public ApiClient(HttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Клиент для сервера из api.json: адрес — первый из <c>Endpoints</c>
    /// (тот же файл, что читает <see cref="ReportsOptions"/>).
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        var endpoint = ReportsOptions.Load().Endpoints.FirstOrDefault();
        if (endpoint is null)
            Log.Warning("api.json: нет адреса сервера — вход и запуск с аккаунтом недоступны");

        return new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
        {
            // The trailing slash matters: with a base ending in /launcher and no slash, the path
            // "api/x" would replace "launcher"; with the slash it becomes /launcher/api/x. When no
            // endpoint is configured the base address stays null, and any later relative request
            // fails inside HttpClient.
            BaseAddress = endpoint is null ? null : new Uri(endpoint.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Get, path);
        using var response = await SendAsync(request, ct);
        return await ReadAsync<T>(response, ct);
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, path);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, ct);
        return await ReadAsync<TResponse>(response, ct);
    }

    public async Task PostAsync<TRequest>(string path, TRequest body, CancellationToken ct = default)
    {
        using var request = CreateRequest(HttpMethod.Post, path);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        using var response = await SendAsync(request, ct);
    }

    public void SetAccessToken(string token) => _accessToken = token;

    public void ClearToken() => _accessToken = null;

    // Пути в коде абсолютные ("/api/..."): относительно адреса сервера, чтобы не терять его путь.
    private HttpRequestMessage CreateRequest(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, new Uri(path.TrimStart('/'), UriKind.Relative));
        if (_accessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await _http.SendAsync(request, ct);
        // On success the caller owns the response and disposes it. On failure the body and headers
        // are read first, and the response is disposed here.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            // Retry-After can arrive as a delay or as a date. Both become whole seconds clamped at
            // zero: a date 90.7 s ahead gives 90, and a past date gives 0.
            var retryAfter = response.Headers.RetryAfter switch
            {
                { Delta: { } delta } => (int?)Math.Max(0, (int)delta.TotalSeconds),
                { Date: { } date } => Math.Max(0, (int)(date - DateTimeOffset.UtcNow).TotalSeconds),
                _ => null,
            };
            Log.Warning("API: {Method} {Path} → {Status}", request.Method, request.RequestUri, (int)response.StatusCode);
            throw new ApiException(response.StatusCode, body, retryAfter);
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        var value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
        // A body that is the JSON literal null is reported as an error, so callers never receive a
        // null result.
        return value ?? throw new JsonException("Сервер вернул пустой ответ.");
    }
}
