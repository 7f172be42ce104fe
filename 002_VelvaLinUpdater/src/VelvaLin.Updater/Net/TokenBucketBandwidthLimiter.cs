using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Token bucket shared by every download: a read takes its bytes from the bucket at once and waits
/// for as long as the bucket stays in debt. The bucket holds at most one second of budget.
/// </summary>
public sealed class TokenBucketBandwidthLimiter : IBandwidthLimiter
{
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private long? _bytesPerSecond;
    private double _tokens;
    private long _refilledAt;

    public TokenBucketBandwidthLimiter(TimeProvider? timeProvider = null, long? bytesPerSecond = null)
    {
        _time = timeProvider ?? TimeProvider.System;
        _refilledAt = _time.GetTimestamp();
        BytesPerSecond = bytesPerSecond;
    }

    public long? BytesPerSecond
    {
        get
        {
            lock (_lock)
                return _bytesPerSecond;
        }
        set
        {
            lock (_lock)
            {
                // The same cap set again (the launcher re-applies it on every progress report) keeps the bucket as is.
                if (_bytesPerSecond == (value is > 0 ? value : null))
                    return;

                _bytesPerSecond = value is > 0 ? value : null;
                _tokens = _bytesPerSecond ?? 0;
                _refilledAt = _time.GetTimestamp();
            }
        }
    }

    public ValueTask WaitAsync(int bytes, CancellationToken ct)
    {
        TimeSpan wait;
        lock (_lock)
        {
            if (_bytesPerSecond is not { } rate || bytes <= 0)
                return ValueTask.CompletedTask;

            var now = _time.GetTimestamp();
            _tokens = Math.Min(rate, _tokens + _time.GetElapsedTime(_refilledAt, now).TotalSeconds * rate);
            _refilledAt = now;
            _tokens -= bytes;
            if (_tokens >= 0)
                return ValueTask.CompletedTask;

            wait = TimeSpan.FromSeconds(-_tokens / rate);
        }

        return new ValueTask(Task.Delay(wait, _time, ct));
    }
}
