using System.Globalization;
using VelvaLin.Updater.Exceptions;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Поток чтения ответа с порогом тишины: если сервер не присылает данных дольше порога, соединение считается
/// оборванным и чтение завершается <see cref="ServerSilenceException"/>.
/// </summary>
/// <remarks>
/// Таймаут <c>HttpClient</c> является верхним пределом всей операции, поэтому применять его к потоку тела нельзя — это
/// переведёт обычную загрузку в ложную ошибку. Свой порог поверх потока отличает «сервер не ответил» от «файл качается».
/// </remarks>
internal sealed class ReadTimeoutStream : Stream
{
    private readonly Stream _inner;
    private readonly TimeSpan _idleTimeout;
    private bool _disposed;

    /// <summary>Источник отмены окна тишины; переиспользуется между чтениями через <see cref="CancellationTokenSource.TryReset()"/>.</summary>
    private CancellationTokenSource _timeoutCts = new();

    public ReadTimeoutStream(Stream inner, TimeSpan idleTimeout)
    {
        ArgumentNullException.ThrowIfNull(inner);
        // Zero or a negative value would cancel every read immediately.
        if (idleTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(idleTimeout), "Таймаут чтения должен быть положительным.");

        _inner = inner;
        _idleTimeout = idleTimeout;
    }

    /// <summary>Сколько сервер вправе молчать, прежде чем соединение будет объявлено мёртвым.</summary>
    public TimeSpan IdleTimeout => _idleTimeout;

    public override bool CanRead => !_disposed && _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This is checked before renting the source, so a call that is already cancelled leaves
        // the source untouched.
        cancellationToken.ThrowIfCancellationRequested();

        var timeoutCts = RentTimeoutSource();
        // Each read restarts the silence window, so the threshold limits the gap between chunks
        // rather than the whole download. With 30 s, a download that delivers data every few
        // seconds may run for any length of time.
        timeoutCts.CancelAfter(_idleTimeout);
        // Внешняя отмена отменяет и источник чтения.
        var registration = cancellationToken.CanBeCanceled
            ? cancellationToken.UnsafeRegister(static state => CancelQuietly((CancellationTokenSource)state!), timeoutCts)
            : default;

        try
        {
            // Внутреннее чтение получает только токен окна тишины; внешняя отмена приходит через регистрацию.
            return await _inner.ReadAsync(buffer, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (timeoutCts.IsCancellationRequested)
        {
            // Источник чтения отменён: либо внешней отменой, либо истечением порога тишины.
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException("Чтение отменено.", ex, cancellationToken);

            // The window source is cancelled but the caller's token is not, so the silence timer
            // fired.
            throw new ServerSilenceException(
                $"Нет данных от сервера дольше {FormatSeconds(_idleTimeout)} — соединение считается оборванным.", ex);
        }
        finally
        {
            // The registration is released before the reset, so a late outer cancellation cannot
            // cancel a source that has already been reset for the next read.
            registration.Dispose();
            // Сбросить источник для следующего чтения; отменённый заменит RentTimeoutSource.
            try
            {
                timeoutCts.TryReset();
            }
            catch (ObjectDisposedException)
            {
                // Источник уже закрыт вместе с потоком.
            }
        }
    }

    /// <summary>
    /// Чтение в массив идёт через <see cref="ReadAsync(Memory{byte}, CancellationToken)"/> с тем же порогом тишины.
    /// </summary>
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        ValidateBufferArguments(buffer, offset, count);
        return ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    }

    /// <remarks>
    /// Порог тишины действует и на синхронное чтение: без него тот же обрыв отсидел бы бесконечный таймаут
    /// соединения.
    /// </remarks>
    public override int Read(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        return ReadAsync(buffer.AsMemory(offset, count), CancellationToken.None).AsTask().GetAwaiter().GetResult();
    }

    public override void Flush()
    {
        // Чтение не буферизуется — сбрасывать нечего.
    }

    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // The flag is set first, so a repeated Dispose or DisposeAsync does nothing, and later
            // reads throw ObjectDisposedException.
            _disposed = true;
            _inner.Dispose();
            _timeoutCts.Dispose();
        }

        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            await _inner.DisposeAsync().ConfigureAwait(false);
            _timeoutCts.Dispose();
        }

        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <remarks>
    /// <see cref="CancellationTokenSource.TryReset()"/> возможен только для неотменённого источника — отменённый
    /// закрывается и заменяется новым.
    /// </remarks>
    private CancellationTokenSource RentTimeoutSource()
    {
        // A source whose timer fired, or that was cancelled from outside, cannot be reused. A
        // successful reset also stops a pending timer.
        if (!_timeoutCts.TryReset())
        {
            _timeoutCts.Dispose();
            _timeoutCts = new CancellationTokenSource();
        }
        return _timeoutCts;
    }

    /// <summary>
    /// Отменить источник, не падая, если он уже закрыт.
    /// </summary>
    private static void CancelQuietly(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static string FormatSeconds(TimeSpan span)
    {
        var seconds = span.TotalSeconds;
        // Whole seconds print without a fraction; other values print with up to three decimals and
        // a dot. For example, 30 s gives "30 с", 1.5 s gives "1.5 с" and 0.25 s gives "0.25 с".
        return seconds >= 1 && seconds == Math.Floor(seconds)
            ? $"{(long)seconds} с"
            : $"{seconds.ToString("0.###", CultureInfo.InvariantCulture)} с";
    }
}
