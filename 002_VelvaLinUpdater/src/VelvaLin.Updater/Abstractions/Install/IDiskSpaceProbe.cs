namespace VelvaLin.Updater.Abstractions;

/// <summary>
/// Reports the space an installation may still allocate on a volume.
/// </summary>
public interface IDiskSpaceProbe
{
    /// <summary>
    /// Free space on <paramref name="directory"/>'s volume, or <see langword="null"/> when it cannot be
    /// determined. Null means "skip the up-front check", never "no space".
    /// </summary>
    long? GetAvailableFreeSpace(string directory);
}
