using System.Net;
using System.Text.Json;

namespace VelvaLin.Core.Services.ApiClient;

/// <summary>
/// Сервер лаунчера ответил не-2xx статусом. Несёт статус, машинный код ошибки из тела
/// (<c>{"error":"…"}</c>), если он есть, и <c>Retry-After</c> в секундах.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(HttpStatusCode statusCode, string? body = null, int? retryAfterSeconds = null)
        : base($"Сервер ответил {(int)statusCode} ({statusCode}).")
    {
        StatusCode = statusCode;
        Body = body;
        RetryAfterSeconds = retryAfterSeconds;
        (ErrorCode, Reason) = ParseBody(body);
    }

    /// <summary>HTTP-статус ответа.</summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>Тело ответа как есть (может быть пустым).</summary>
    public string? Body { get; }

    /// <summary>Поле <c>error</c> JSON-тела, если оно есть.</summary>
    public string? ErrorCode { get; }

    /// <summary>Поле <c>reason</c> JSON-тела, если оно есть (например, причина блокировки).</summary>
    public string? Reason { get; }

    /// <summary>Заголовок <c>Retry-After</c> в секундах, если сервер его прислал.</summary>
    public int? RetryAfterSeconds { get; }

    private static (string? Error, string? Reason) ParseBody(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return (null, null);
            return (Text(doc.RootElement, "error"), Text(doc.RootElement, "reason"));
        }
        catch (JsonException)
        {
            return (null, null);
        }

        static string? Text(JsonElement root, string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }
}
