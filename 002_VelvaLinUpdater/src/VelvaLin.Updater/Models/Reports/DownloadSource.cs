using System.Text.RegularExpressions;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// Where a launcher copy was downloaded from. The download page hands out the exe as
/// <c>VelvaLin_&lt;id&gt;.exe</c> (or <c>VelvaLin-&lt;id&gt;.exe</c>); a browser may add
/// <c> (1)</c> for a repeated download. On the first run the id is remembered and the exe takes
/// the project name <see cref="ExeName"/>.
/// </summary>
public static partial class DownloadSource
{
    /// <summary>The project's exe name, the one every later run and self-update uses.</summary>
    public const string ExeName = "VelvaLin.exe";

    /// <summary>
    /// Download id in the exe file name, or <see langword="null"/> when the name carries none.
    /// </summary>
    public static string? FromExePath(string? processPath)
    {
        if (string.IsNullOrWhiteSpace(processPath)) return null;
        var match = DownloadedName().Match(FileName(processPath));
        return match.Success && match.Groups["id"].Success ? match.Groups["id"].Value : null;
    }

    /// <summary>Format check of a download id; agrees with what <see cref="FromExePath"/> returns.</summary>
    public static bool IsValid(string? downloadId) =>
        downloadId is not null && DownloadId().IsMatch(downloadId);

    /// <summary>
    /// Full path, in the same folder, the downloaded exe should be renamed to; <see langword="null"/>
    /// when the name is already <see cref="ExeName"/> or is not a downloaded name at all (a name the
    /// player chose is left alone).
    /// </summary>
    public static string? RenameTarget(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return null;
        var name = FileName(exePath);
        if (string.Equals(name, ExeName, StringComparison.OrdinalIgnoreCase)) return null;
        if (!DownloadedName().IsMatch(name)) return null;
        var folder = exePath[..^name.Length];
        return folder + ExeName;
    }

    // Windows and Unix separators alike: the name comes from a Windows path even in tests.
    private static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

    [GeneratedRegex(@"^[A-Za-z0-9]{6,32}$")]
    private static partial Regex DownloadId();

    [GeneratedRegex(@"^VelvaLin(?:[_-](?<id>[A-Za-z0-9]{6,32}))?(?:\s*\(\d+\))?\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex DownloadedName();
}
