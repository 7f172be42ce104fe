namespace VelvaLin.Updater.Exceptions;

/// <summary>
/// The server stopped sending body bytes for longer than the idle timeout. An <see cref="IOException"/>,
/// so every caller that treats network failures as such handles it too.
/// </summary>
public sealed class ServerSilenceException : IOException
{
    public ServerSilenceException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }

    /// <summary>True when <paramref name="error"/> or one of its inner exceptions is a silence.</summary>
    public static bool IsSilence(Exception? error)
    {
        // Walks the whole InnerException chain, because a silence usually arrives wrapped, for
        // example inside a RemoteFileException. Null gives false.
        for (var e = error; e is not null; e = e.InnerException)
        {
            if (e is ServerSilenceException)
                return true;
        }

        return false;
    }
}
