namespace VelvaLin.Updater.Exceptions;

/// <summary>Base of every error the updater reports; <see cref="Exception.Message"/> is shown to the player as is.</summary>
public class UpdaterException : Exception
{
    /// <summary>
    /// innerException is optional. Only Message is meant for the player; the inner error keeps the
    /// technical cause.
    /// </summary>
    public UpdaterException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
