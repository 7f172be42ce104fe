using System.Text.Json;

namespace VelvaLin.Updater.Reports;

/// <summary>A batch of queued events sent in one signed request to <c>api/launcher/events</c>.</summary>
public sealed record LauncherEventBatch
{
    public required string InstallId { get; init; }

    public required string LauncherVersion { get; init; }

    public required IReadOnlyList<LauncherEvent> Events { get; init; }

    /// <summary>Request body: <c>{"install_id","launcher_version","events":[…]}</c>.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, LauncherEvent.Json);
}
