using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// One launcher telemetry event. Written to the durable event queue as one JSON line and sent in
/// <see cref="LauncherEventBatch"/>es; callers add the optional fields with <c>with</c>.
/// </summary>
public sealed record LauncherEvent
{
    /// <summary>Longest stack trace kept by <see cref="FromException"/>.</summary>
    private const int MaxStackLength = 4000;

    /// <summary>snake_case on the wire and in the queue file; nulls are left out.</summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Unique id; the server and the queue deduplicate by it.</summary>
    public required string EventId { get; init; }

    /// <summary>Event name, e.g. <c>self_update</c>, <c>mirrors</c>, <c>error</c>.</summary>
    public required string Event { get; init; }

    /// <summary>When the event happened (UTC).</summary>
    public DateTimeOffset OccurredAt { get; init; }

    public string? Kind { get; init; }

    public string? Outcome { get; init; }

    public long? DurationMs { get; init; }

    public string? Mirror { get; init; }

    /// <summary>Free-form details; values must be JSON-serialisable (numbers, strings, lists, maps).</summary>
    public IReadOnlyDictionary<string, object?>? Details { get; init; }

    /// <summary>A new event with a fresh id and the current time.</summary>
    public static LauncherEvent Create(string eventName) => new()
    {
        EventId = Guid.NewGuid().ToString("N"),
        Event = eventName,
        OccurredAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Unhandled exception report. <paramref name="origin"/> tells where it was caught:
    /// <c>ui</c> (dispatcher) or <c>background</c> (any other thread).
    /// </summary>
    public static LauncherEvent FromException(Exception ex, string origin)
    {
        ArgumentNullException.ThrowIfNull(ex);
        var stack = ex.ToString();
        if (stack.Length > MaxStackLength) stack = stack[..MaxStackLength];
        return Create("error") with
        {
            Kind = origin,
            Outcome = "unhandled",
            Details = new Dictionary<string, object?>
            {
                ["type"] = ex.GetType().FullName,
                ["message"] = ex.Message,
                ["hresult"] = ex.HResult,
                ["stack"] = stack,
            },
        };
    }

    /// <summary>One line of the queue file.</summary>
    public string ToJsonLine() => JsonSerializer.Serialize(this, Json);

    /// <summary>Reads a queue line back; <see langword="null"/> for a line that is not an event.</summary>
    /// <exception cref="JsonException">The line is not valid JSON.</exception>
    public static LauncherEvent? FromJsonLine(string line)
    {
        var e = JsonSerializer.Deserialize<LauncherEvent>(line, Json);
        return e is { EventId.Length: > 0, Event.Length: > 0 } ? e : null;
    }
}
