namespace VelvaLin.Updater.Exceptions;

/// <summary>The manifest cannot be read or breaks one of its rules.</summary>
public class ManifestFormatException : UpdaterException
{
    /// <summary>
    /// Not sealed: UnsafePathException derives from it, so catching this also catches path errors.
    /// </summary>
    public ManifestFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
