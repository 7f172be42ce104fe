using System.Net;
using System.Text.Json;

namespace VelvaLin.Core.Services.ApiClient;

/// <summary>
/// Сервер лаунчера ответил не-2xx статусом. Несёт статус, причину из тела
/// (<c>{"reason":"…"}</c>), если она есть, и <c>Retry-After</c> в секундах.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string? body = null, int? retryAfterSeconds = null)
        : base($"Сервер ответил {(int)statusCode} ({statusCode}).")
    {
        StatusCode = statusCode;
        RetryAfterSeconds = retryAfterSeconds;
        Reason = ParseReason(body);
    }

    /// <summary>HTTP-статус ответа.</summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>Поле <c>reason</c> JSON-тела, если оно есть (например, причина блокировки).</summary>
    public string? Reason { get; }

    /// <summary>Заголовок <c>Retry-After</c> в секундах, если сервер его прислал.</summary>
    public int? RetryAfterSeconds { get; }

    private static string? ParseReason(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("reason", out var value)
                   && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
