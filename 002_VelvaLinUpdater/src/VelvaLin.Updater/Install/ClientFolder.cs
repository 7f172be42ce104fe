namespace VelvaLin.Updater.Install;

/// <summary>
/// Turns the folder a player picked for the game into the client directory the updater works in.
/// </summary>
public static class ClientFolder
{
    /// <summary>Folder that marks the root of an installed client.</summary>
    public const string SystemFolderName = "system";

    /// <summary>
    /// Resolves the client root for a picked folder:
    /// the client's own <c>system</c> folder → its parent;
    /// a folder holding <c>system</c> → itself;
    /// a folder whose only client sub-folder holds <c>system</c> → that sub-folder;
    /// anything else (an empty or new folder to install into) → the folder itself.
    /// The result is a full path without a trailing separator.
    /// </summary>
    public static string Resolve(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.Trim()));

        if (string.Equals(Path.GetFileName(full), SystemFolderName, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(full) is { Length: > 0 } parent)
        {
            return Path.TrimEndingDirectorySeparator(parent);
        }

        if (HasSystemFolder(full))
        {
            return full;
        }

        try
        {
            var clients = Directory.Exists(full)
                ? Directory.EnumerateDirectories(full).Where(HasSystemFolder).Take(2).ToList()
                : [];
            return clients.Count == 1 ? Path.TrimEndingDirectorySeparator(clients[0]) : full;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return full;
        }
    }

    private static bool HasSystemFolder(string directory) =>
        Directory.Exists(Path.Combine(directory, SystemFolderName));
}
