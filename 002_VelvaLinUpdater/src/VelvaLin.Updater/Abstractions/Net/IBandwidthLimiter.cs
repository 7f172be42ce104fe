namespace VelvaLin.Updater.Abstractions;

/// <summary>
/// Budget that downloads consume proportionally to the bytes they move. The cap is a shared budget
/// across every consumer, not a per-file limit. <see langword="null"/> disables the throttling.
/// </summary>
public interface IBandwidthLimiter
{
    long? BytesPerSecond { get; set; }

    /// <summary>
    /// Waits until the budget covers <paramref name="bytes"/>.
    /// </summary>
    ValueTask WaitAsync(int bytes, CancellationToken ct);
}
