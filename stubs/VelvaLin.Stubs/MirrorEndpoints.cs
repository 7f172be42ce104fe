// Stand-in for the game's servers: the update mirror under /mirror/ (client files, manifest.json, patch.json,
// launcher/version.json and launcher/VelvaLin.exe).
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;

namespace VelvaLin.Stubs;

/// <summary>
/// Serves a client folder the way an update mirror does. At start it lists the folder's files into a JSON
/// manifest (path, size, CRC-32); the files themselves are sent with Range support (206/416), at
/// <c>/mirror/{path}</c>, which fits the updater's default <c>fileUrlTemplate</c> "{path}".
/// </summary>
public sealed class Mirror
{
    public const string Prefix = "/mirror";
    public const string ManifestName = "manifest.json";
    public const string PatchName = "patch.json";

    // Names the updater reserves: its download folder and the staging suffix are refused in a manifest.
    private const string DownloadFolder = ".zallarex-download";
    private const string StageSuffix = ".zallarex-stage";

    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    private readonly DateTimeOffset _builtAt = DateTimeOffset.UtcNow;
    private readonly byte[]? _manifest;
    private readonly EntityTagHeaderValue? _manifestTag;
    private readonly byte[]? _launcherVersion;

    public string? PatchPath { get; }
    public string? LauncherExe { get; }

    public Mirror(StubOptions options, ILogger<Mirror> log)
    {
        if (options.ClientDirectory is { } root)
        {
            _manifest = BuildManifest(root, options.ClientVersion, log);
            _manifestTag = new EntityTagHeaderValue(
                "\"" + Convert.ToHexStringLower(SHA256.HashData(_manifest))[..16] + "\"");
            var patch = Path.Combine(root, PatchName);
            PatchPath = File.Exists(patch) ? patch : null;
        }
        if (options.LauncherExe is { } exe && options.LauncherVersion is { } version)
        {
            LauncherExe = exe;
            using var stream = File.OpenRead(exe);
            var node = new JsonObject
            {
                ["version"] = version,
                ["size"] = stream.Length,
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(stream)),
            };
            _launcherVersion = JsonSerializer.SerializeToUtf8Bytes(node);
            log.LogInformation("Mirror: launcher {Version} ({Exe})", version, exe);
        }
    }

    private byte[] BuildManifest(string root, string? version, ILogger log)
    {
        var files = new JsonArray();
        long total = 0;
        foreach (var full in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(root, full).Replace('\\', '/');
            var segments = path.Split('/');
            if (path is ManifestName or PatchName || segments[0].Equals(DownloadFolder, StringComparison.OrdinalIgnoreCase) ||
                segments.Any(s => s.EndsWith(StageSuffix, StringComparison.OrdinalIgnoreCase)))
                continue;

            var crc = new Crc32();
            using (var stream = File.OpenRead(full)) crc.Append(stream);
            var size = new FileInfo(full).Length;
            files.Add(new JsonObject
            {
                ["path"] = path,
                ["size"] = size,
                ["crc32"] = crc.GetCurrentHashAsUInt32().ToString("x8"),
            });
            _files[path] = full;
            total += size;
        }

        var manifest = new JsonObject();
        if (!string.IsNullOrWhiteSpace(version)) manifest["version"] = version;
        manifest["hashAlgorithm"] = "crc32";
        manifest["files"] = files;
        log.LogInformation("Mirror: {Count} files, {Bytes} bytes from {Root}", _files.Count, total, root);
        if (_files.Count == 0) log.LogWarning("Mirror: {Root} holds no file; the updater refuses an empty manifest", root);
        return JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true });
    }

    public static void Map(WebApplication app)
    {
        var mirror = app.Services.GetRequiredService<Mirror>();
        string[] getHead = ["GET", "HEAD"];

        // The manifest answers with the whole body (200), never a part, and carries ETag/Last-Modified
        // for the HEAD "stamp" the launcher takes of it.
        app.MapMethods(Prefix + "/" + ManifestName, getHead, () => mirror._manifest is { } bytes
            ? Results.Bytes(bytes, "application/json; charset=utf-8", lastModified: mirror._builtAt,
                entityTag: mirror._manifestTag)
            : Results.NotFound());

        app.MapMethods(Prefix + "/" + PatchName, getHead, () => mirror.PatchPath is { } patch
            ? Results.File(patch, "application/json; charset=utf-8")
            : Results.NotFound());

        app.MapMethods(Prefix + "/launcher/version.json", getHead, () => mirror._launcherVersion is { } bytes
            ? Results.Bytes(bytes, "application/json; charset=utf-8", lastModified: mirror._builtAt)
            : Results.NotFound());

        app.MapMethods(Prefix + "/launcher/VelvaLin.exe", getHead, () => mirror.LauncherExe is { } exe
            ? Results.File(exe, "application/octet-stream", enableRangeProcessing: true,
                lastModified: File.GetLastWriteTimeUtc(exe))
            : Results.NotFound());

        // Only the files listed in the manifest are served, so nothing outside the folder can be asked for.
        app.MapMethods(Prefix + "/{**path}", getHead, (string path) => mirror._files.TryGetValue(path, out var full)
            ? Results.File(full, "application/octet-stream", enableRangeProcessing: true,
                lastModified: File.GetLastWriteTimeUtc(full))
            : Results.NotFound());
    }
}
