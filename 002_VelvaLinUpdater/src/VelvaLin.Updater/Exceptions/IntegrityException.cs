namespace VelvaLin.Updater.Exceptions;

/// <summary>Downloaded content does not match the manifest's size or hash, or the package is corrupt.</summary>
public sealed class IntegrityException : UpdaterException
{
    /// <summary>
    /// The message reaches the player verbatim, so it must be readable.
    /// </summary>
    public IntegrityException(string message)
        : base(message)
    {
    }
}
