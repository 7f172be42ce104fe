using VelvaLin.Updater.Exceptions;

namespace VelvaLin.Updater.Internal;

/// <summary>
/// Rules for paths inside the client folder: manifest paths are relative, '/'-separated and can never
/// leave the folder they are resolved against.
/// </summary>
public static class ClientPaths
{
    /// <summary>Comparison of local paths: case-insensitive where the file system is (Windows).</summary>
    public static StringComparison PathComparison { get; } =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Comparer for local paths, by <see cref="PathComparison"/>.</summary>
    public static StringComparer PathComparer { get; } = StringComparer.FromComparison(PathComparison);

    /// <summary>Whether two paths name the same folder; an empty or invalid path names none.</summary>
    public static bool SameDirectory(string a, string b)
    {
        if (string.IsNullOrWhiteSpace(a))
        {
            return false;
        }

        try
        {
            return PathComparer.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a manifest path into its canonical relative form ('/' separators, no empty or '.' segments),
    /// rejecting traversal, rooted, drive and device paths.
    /// </summary>
    public static string NormalizeRelativePath(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        var path = raw.Trim().Replace('\\', '/');

        if (path.Length == 0)
            throw new UnsafePathException(raw, "путь пуст");
        if (path.StartsWith('/'))
            throw new UnsafePathException(raw, "путь должен быть относительным");
        if (path.Contains(':'))
            throw new UnsafePathException(raw, "путь не может содержать диск или имя потока");
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Contains('\0'))
            throw new UnsafePathException(raw, "путь содержит недопустимые символы");

        var segments = new List<string>();
        foreach (var segment in path.Split('/'))
        {
            if (segment.Length == 0 || segment == ".")
                continue;
            if (segment == "..")
                throw new UnsafePathException(raw, "путь выходит за папку клиента");
            segments.Add(segment);
        }

        if (segments.Count == 0)
            throw new UnsafePathException(raw, "путь пуст");

        return string.Join('/', segments);
    }

    /// <summary>Full path of <paramref name="localPath"/> under <paramref name="clientRoot"/>; never outside it.</summary>
    public static string ResolveUnderRoot(string clientRoot, string localPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRoot));
        var full = Path.GetFullPath(Path.Combine(root, NormalizeRelativePath(localPath)));

        var prefix = root + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, PathComparison))
            throw new UnsafePathException(localPath, "путь выходит за папку клиента");

        return full;
    }
}
