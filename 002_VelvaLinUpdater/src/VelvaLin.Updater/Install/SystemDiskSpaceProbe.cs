using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Install;

/// <summary>Free space of the volume that holds the nearest existing ancestor of a folder.</summary>
public sealed class SystemDiskSpaceProbe : IDiskSpaceProbe
{
    public long? GetAvailableFreeSpace(string directory)
    {
        try
        {
            var dir = new DirectoryInfo(Path.GetFullPath(directory));
            while (dir is not null && !dir.Exists)
                dir = dir.Parent;
            if (dir is null)
                return null;

            return new DriveInfo(dir.FullName).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
