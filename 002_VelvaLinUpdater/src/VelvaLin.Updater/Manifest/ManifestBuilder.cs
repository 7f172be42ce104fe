using System.Diagnostics.CodeAnalysis;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Install;
using VelvaLin.Updater.Internal;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Turns a parsed <see cref="RawManifest"/> (wire format DTO) into the normalized, validated
/// <see cref="GameManifest"/> the updater pipeline works with — the single shared path for every
/// <see cref="Abstractions.IManifestParser"/> implementation, so all formats produce identical
/// results.
///
/// Normalization performed here:
/// - every relative path is passed through <see cref="ClientPaths.NormalizeRelativePath"/>
///   (the security gate: no traversal, no rooted/device paths);
/// - the configured <see cref="UpdaterOptions.LocalPathStripPrefix"/> is removed from local
///   paths (case-insensitively) when present, and each file's remote download address keeps
///   the original prefixed path;
/// - checksums are normalized by the manifest-selected <see cref="IFileHasher"/>;
/// - mirrors are filtered to absolute http/https URLs and given a trailing slash, so relative
///   remote file addresses always resolve against a directory.
///
/// Validation peculiarities:
/// - two entries (possibly spelling the same file differently once normalized) are a format
///   error — on a case-insensitive client and a case-sensitive server such a manifest is
///   internally inconsistent, whichever case the client actually receives;
/// - a file path always traverses any folder entry implying the same path: a path used both
///   as a file and as a folder is a format error rather than a runtime require failure.
/// </summary>
internal sealed class ManifestBuilder
{
    /// <summary>Hex characters taken from the manifest SHA-256 to derive a missing version.</summary>
    private const int DerivedVersionHexLength = 16;

    /// <summary>Longest value echoed into an error message before it is truncated.</summary>
    private const int MaxShownLength = 120;

    private readonly IFileHasherProvider _hashers;
    private readonly UpdaterOptions _options;

    /// <summary>Initializes a builder for the shared hasher provider and launcher options.</summary>
    public ManifestBuilder(IFileHasherProvider hashers, UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(hashers);
        ArgumentNullException.ThrowIfNull(options);

        _hashers = hashers;
        _options = options;
    }

    /// <summary>
    /// Validates and normalizes a parsed <see cref="RawManifest"/>. Throws
    /// <see cref="ManifestFormatException"/> (or a more specific <see cref="UnsafePathException"/>)
    /// on the first problem found, naming the offending file so the host can log it.
    /// </summary>
    /// <param name="raw">The parsed wire document.</param>
    /// <param name="content">
    /// The manifest text, used only to derive a stable version for sources that don't declare one.
    /// </param>
    public GameManifest Build(RawManifest raw, string content)
    {
        ArgumentNullException.ThrowIfNull(raw);
        ArgumentNullException.ThrowIfNull(content);

        var hasher = ResolveHasher(raw.HashAlgorithm);

        if (raw.Files.Count == 0)
            throw new ManifestFormatException("Некорректный манифест: манифест пуст — в нём нет ни одного файла.");

        var stripPrefix = NormalizeStripPrefix(_options.LocalPathStripPrefix);
        var tempDirectory = string.IsNullOrWhiteSpace(_options.TempDirectoryName)
            ? null
            : _options.TempDirectoryName.Trim();

        var files = new List<ManifestFile>(raw.Files.Count);
        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var totalSize = 0L;

        for (var i = 0; i < raw.Files.Count; i++)
        {
            var source = raw.Files[i];
            var file = BuildFile(source, i, hasher, stripPrefix, tempDirectory);

            if (!seen.TryAdd(file.LocalPath, Describe(source, i)))
                throw new ManifestFormatException(
                    $"Некорректный манифест: файл «{Shorten(Describe(source, i))}» повторяется " +
                    $"(совпадает с «{Shorten(seen[file.LocalPath])}» без учёта регистра).");

            try
            {
                totalSize = checked(totalSize + file.Size);
            }
            catch (OverflowException e)
            {
                throw new ManifestFormatException(
                    "Некорректный манифест: суммарный размер файлов слишком велик.", e);
            }

            files.Add(file);
        }

        EnsureNoFileDirectoryConflicts(files);

        return new GameManifest
        {
            Version = string.IsNullOrWhiteSpace(raw.Version) ? DeriveVersion(content) : raw.Version.Trim(),
            Branch = string.IsNullOrWhiteSpace(raw.Branch) ? null : raw.Branch.Trim(),
            HashAlgorithm = hasher.Algorithm,
            Files = files.AsReadOnly(),
            Mirrors = NormalizeMirrors(raw.Mirrors),
        };
    }

    /// <summary>Removes a single leading U+FEFF byte-order mark, leaving the rest untouched.</summary>
    public static string StripBom(string content) =>
        content.Length > 0 && content[0] == '\uFEFF' ? content[1..] : content;

    /// <summary>
    /// Derives the version id for a manifest that doesn't carry one: the first
    /// <see cref="DerivedVersionHexLength"/> hex characters of the manifest's own SHA-256. Since
    /// the file set lives in that same manifest, any change to the files changes this id.
    /// </summary>
    public static string DeriveVersion(string content)
    {
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content));
        return "sha256:" + Convert.ToHexStringLower(hash)[..DerivedVersionHexLength];
    }

    /// <summary>
    /// Normalizes the configured local-path prefix into <c>Segment/</c> form: backslashes become
    /// slashes, edge separators are trimmed, and the rest is kept verbatim (casing included —
    /// local paths are preserved exactly on case-sensitive file systems). Returns
    /// <see langword="null"/> for a null, empty or all-separator value (feature disabled).
    /// </summary>
    internal static string? NormalizeStripPrefix(string? prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix))
            return null;

        var value = prefix.Trim().Replace('\\', '/').Trim('/');
        return value.Length == 0 ? null : value + "/";
    }

    /// <summary>
    /// Whether <paramref name="value"/> is an absolute http/https URL with a host — the only
    /// kind of URL an updater endpoint may target (manifest sources, mirrors and release
    /// manifests alike).
    /// </summary>
    internal static bool IsAbsoluteHttpUrl(string value, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        var raw = value.Trim();
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(parsed.Host))
            return false;

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Caps an externally-provided value echoed inside an error message, so a hostile manifest
    /// can't blow up the message/log line.
    /// </summary>
    internal static string Shorten(string value) =>
        value.Length > MaxShownLength ? value[..MaxShownLength] + "…" : value;

    private IFileHasher ResolveHasher(string? algorithm)
    {
        var name = string.IsNullOrWhiteSpace(algorithm) ? "crc32" : algorithm.Trim();
        try
        {
            return _hashers.Get(name);
        }
        catch (Exception e) when (e is NotSupportedException or ArgumentException)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: алгоритм контрольной суммы «{Shorten(name)}» не поддерживается.", e);
        }
    }

    private ManifestFile BuildFile(
        RawManifestFile raw, int index, IFileHasher hasher, string? stripPrefix, string? tempDirectory)
    {
        var description = Describe(raw, index);

        if (string.IsNullOrWhiteSpace(raw.Path))
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла {description} не указан путь.");

        var normalized = ClientPaths.NormalizeRelativePath(raw.Path);
        var localPath = StripPrefix(normalized, stripPrefix, raw.Path);

        if (tempDirectory is not null)
        {
            var firstSeparator = localPath.IndexOf('/');
            var topFolder = firstSeparator < 0 ? localPath : localPath[..firstSeparator];
            if (string.Equals(topFolder, tempDirectory, StringComparison.OrdinalIgnoreCase))
                throw new UnsafePathException(
                    raw.Path, $"папка «{tempDirectory}» зарезервирована лаунчером");
        }

        // «.zallarex-stage» is the reserved per-file staging-name suffix: a local path ending in it
        // would collide with — or be skipped as — a partial download.
        foreach (var segment in localPath.Split('/'))
        {
            if (segment.EndsWith(PackageInstaller.StageSuffix, StringComparison.OrdinalIgnoreCase))
                throw new UnsafePathException(raw.Path, $"суффикс «{PackageInstaller.StageSuffix}» зарезервирован лаунчером");
        }

        var remotePath = BuildRemotePath(raw.RemotePath, normalized, description);

        if (raw.Size < 0)
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{Shorten(description)}» отрицательный размер ({raw.Size}).");

        if (raw.PackedSize is < 0)
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{Shorten(description)}» отрицательный размер пакета " +
                $"({raw.PackedSize}).");

        var hash = NormalizeHash(hasher, raw.Hash, description);

        if (raw.AlternateHash is not null)
        {
            var alternate = NormalizeHash(hasher, raw.AlternateHash, description);
            if (!string.Equals(hash, alternate, StringComparison.Ordinal))
                throw new ManifestFormatException(
                    $"Некорректный манифест: у файла «{Shorten(description)}» указаны разные контрольные суммы " +
                    $"(«{Shorten(raw.Hash)}» и «{Shorten(raw.AlternateHash)}»).");
        }

        return new ManifestFile
        {
            LocalPath = localPath,
            RemotePath = remotePath,
            Size = raw.Size,
            Hash = hash,
            PackedSize = raw.PackedSize,
            VerifyHash = raw.VerifyHash,
            QuickUpdate = raw.QuickUpdate,
        };
    }

    private static string StripPrefix(string normalized, string? stripPrefix, string rawPath)
    {
        if (stripPrefix is null)
            return normalized;

        var boundaryless = stripPrefix[..^1];
        if (string.Equals(normalized, boundaryless, StringComparison.OrdinalIgnoreCase))
            throw new ManifestFormatException(
                $"Некорректный манифест: путь файла «{Shorten(rawPath)}» после удаления префикса " +
                $"«{stripPrefix}» пуст.");

        if (!normalized.StartsWith(stripPrefix, StringComparison.OrdinalIgnoreCase))
            return normalized;

        return normalized[stripPrefix.Length..];
    }

    private static string BuildRemotePath(string? rawRemote, string normalizedPath, string description)
    {
        if (string.IsNullOrWhiteSpace(rawRemote))
            return normalizedPath;

        if (IsAbsoluteHttpUrl(rawRemote, out _))
            return rawRemote.Trim();

        try
        {
            return ClientPaths.NormalizeRelativePath(rawRemote);
        }
        catch (UnsafePathException)
        {
            throw new UnsafePathException(rawRemote,
                $"недопустимый адрес скачивания файла «{Shorten(description)}»");
        }
    }

    private static string NormalizeHash(IFileHasher hasher, string? hash, string description)
    {
        if (string.IsNullOrWhiteSpace(hash))
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{Shorten(description)}» не указана контрольная сумма.");

        try
        {
            return hasher.Normalize(hash);
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{Shorten(description)}» некорректная контрольная сумма " +
                $"{hasher.Algorithm.ToUpperInvariant()} «{Shorten(hash)}».", e);
        }
    }

    /// <summary>
    /// Rejects manifests treating one path both as a file and as a folder, or listing a file
    /// whose path another entry implies is a directory.
    /// </summary>
    private static void EnsureNoFileDirectoryConflicts(List<ManifestFile> files)
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var file in files)
        {
            var local = file.LocalPath;
            var index = local.IndexOf('/');
            while (index >= 0)
            {
                directories.Add(local[..index]);
                index = local.IndexOf('/', index + 1);
            }
        }

        foreach (var file in files)
        {
            if (directories.Contains(file.LocalPath))
                throw new ManifestFormatException(
                    $"Некорректный манифест: «{Shorten(file.LocalPath)}» указан и как файл, и как папка.");
        }
    }

    private static IReadOnlyList<Uri> NormalizeMirrors(IReadOnlyList<string> mirrors)
    {
        var result = new List<Uri>();
        foreach (var raw in mirrors)
        {
            if (string.IsNullOrWhiteSpace(raw) || !IsAbsoluteHttpUrl(raw, out var uri))
                continue;

            if (!uri.AbsolutePath.EndsWith('/'))
            {
                var builder = new UriBuilder(uri);
                builder.Path += "/";
                uri = builder.Uri;
            }

            if (!result.Contains(uri))
                result.Add(uri);
        }

        return result.AsReadOnly();
    }

    /// <summary>A human-readable reference to a manifest file entry (its path, or its ordinal).</summary>
    private static string Describe(RawManifestFile raw, int index) =>
        string.IsNullOrWhiteSpace(raw.Path) ? $"№{index + 1}" : raw.Path.Trim();
}
