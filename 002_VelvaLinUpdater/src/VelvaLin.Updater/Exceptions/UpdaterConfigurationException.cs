namespace VelvaLin.Updater.Exceptions;

/// <summary>The updater's configuration (updater.json or its derived values) is invalid.</summary>
public sealed class UpdaterConfigurationException : UpdaterException
{
    /// <summary>
    /// Reported like any UpdaterException, with the message shown to the player as is.
    /// </summary>
    public UpdaterConfigurationException(string message)
        : base(message)
    {
    }
}
