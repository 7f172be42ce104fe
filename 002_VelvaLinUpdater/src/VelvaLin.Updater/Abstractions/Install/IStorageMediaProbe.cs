namespace VelvaLin.Updater.Abstractions;

/// <summary>
/// Reports, per volume, whether the storage medium behind a directory incurs a seek penalty.
/// </summary>
public interface IStorageMediaProbe
{
    /// <summary>
    /// <see langword="true"/> when the volume holding <paramref name="directory"/> incurs a seek penalty,
    /// <see langword="false"/> when it does not, <see langword="null"/> when it cannot be determined.
    /// </summary>
    bool? IncursSeekPenalty(string directory);
}
