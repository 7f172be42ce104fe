namespace VelvaLin.Updater.Exceptions;

/// <summary>A path would leave the client folder or name something other than a relative file.</summary>
public sealed class UnsafePathException : ManifestFormatException
{
    /// <summary>
    /// Derives from ManifestFormatException, so code that handles manifest format errors handles
    /// path errors too.
    /// </summary>
    public UnsafePathException(string path, string reason)
        : base($"Недопустимый путь «{path}»: {reason}.")
    {
    }
}
