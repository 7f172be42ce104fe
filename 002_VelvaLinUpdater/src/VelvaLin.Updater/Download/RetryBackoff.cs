using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Download;

/// <summary>
/// Bekleme süresi hesabı. Saf fonksiyon (bkz. C-35).
/// </summary>
public static class RetryBackoff
{
    private const int MaxExponent = 30;

    public static TimeSpan GetDelay(int failedAttempt, int baseDelayMs, int maxDelayMs)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(failedAttempt, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(baseDelayMs);
        ArgumentOutOfRangeException.ThrowIfNegative(maxDelayMs);

        // 2^30, baseDelayMs ile çarpılınca long'un rahat içine sığar; yine de earlier-cap min ile.
        var exponent = Math.Min(failedAttempt - 1, MaxExponent);
        var exponential = (long)baseDelayMs << exponent;
        return TimeSpan.FromMilliseconds(Math.Min(exponential, maxDelayMs));
    }

    public static TimeSpan GetDelay(int failedAttempt, UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return GetDelay(failedAttempt, options.RetryBaseDelayMs, options.RetryMaxDelayMs);
    }
}
