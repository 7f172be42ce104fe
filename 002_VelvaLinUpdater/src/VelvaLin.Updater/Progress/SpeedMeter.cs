/*
 * Estimates download speed from cumulative byte totals. Push stores timestamped samples and trims
 * old ones, and BytesPerSecond divides the growth between the oldest and newest kept samples by
 * their time gap. One lock guards the queue for all three members.
 */
namespace VelvaLin.Updater.Progress;

/// <summary>
/// Smoothed download throughput: bytes received over a sliding window
/// (5 s by default) of cumulative byte-count samples.
/// </summary>
public sealed class SpeedMeter {
	private readonly TimeProvider _time;
	private readonly TimeSpan _window;
	private readonly Queue<(long Ts, long Bytes)> _samples = new();
	private readonly object _lock = new();

	public SpeedMeter(TimeProvider? timeProvider = null, TimeSpan? window = null) {
		_time = timeProvider ?? TimeProvider.System;
		_window = window ?? TimeSpan.FromSeconds(5);
		if (_window <= TimeSpan.Zero)
			throw new ArgumentOutOfRangeException(nameof(window));
	}

	public void Push(long totalBytes) {
		lock (_lock) {
			var now = _time.GetTimestamp();
			_samples.Enqueue((now, totalBytes));
			// The oldest sample is dropped only once the next one is a full window old, so the
			// span still covers the window. With 5 s and samples at 0, 3, 6 and 9 s, the push at 9
			// drops 0 and keeps 3.
			while (_samples.Count > 2 && _time.GetElapsedTime(_samples.ElementAt(1).Ts, now) >= _window)
				_samples.Dequeue();
		}
	}

	public double BytesPerSecond {
		get {
			lock (_lock) {
				if (_samples.Count < 2)
					return 0;
				var (t0, b0) = _samples.Peek();
				var (t1, b1) = _samples.Last();
				var dt = _time.GetElapsedTime(t0, t1).TotalSeconds;
				if (dt < 0.001)
					return 0;
				var dBytes = b1 - b0;
				// A flat or falling total yields 0 rather than a negative speed.
				return dBytes <= 0 ? 0 : dBytes / dt;
			}
		}
	}

	public void Reset() {
		lock (_lock)
			_samples.Clear();
	}
}
