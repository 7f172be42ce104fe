using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Download;

/// <summary>
/// The wait before a retry: the base delay doubled per failed attempt, capped at the maximum. A pure function.
/// </summary>
public static class RetryBackoff
{
    private const int MaxExponent = 30;

    /// <summary>
    /// Doubles the base delay per failed attempt, capped at maxDelayMs. With base 500 and max
    /// 10000: attempt 1 waits 500 ms, attempt 3 waits 2000 ms, and attempt 6 would be 16000 ms but
    /// is capped to 10000 ms.
    /// </summary>
    public static TimeSpan GetDelay(int failedAttempt, int baseDelayMs, int maxDelayMs)
    {
        // Attempts count from 1, and zero or negative throws. A zero base delay yields a zero wait
        // on every attempt.
        ArgumentOutOfRangeException.ThrowIfLessThan(failedAttempt, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(baseDelayMs);
        ArgumentOutOfRangeException.ThrowIfNegative(maxDelayMs);

        // baseDelayMs times 2^30 fits in a long with room to spare; the delay is still capped by the min below.
        var exponent = Math.Min(failedAttempt - 1, MaxExponent);
        var exponential = (long)baseDelayMs << exponent;
        return TimeSpan.FromMilliseconds(Math.Min(exponential, maxDelayMs));
    }

    /// <summary>
    /// Takes both limits from the options. Null options throws before any value is read.
    /// </summary>
    public static TimeSpan GetDelay(int failedAttempt, UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return GetDelay(failedAttempt, options.RetryBaseDelayMs, options.RetryMaxDelayMs);
    }
}
