using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;


namespace VelvaLin.Updater.Net;

public sealed class MirrorFileUrlResolver : IFileUrlResolver
{
    private const string PathPlaceholder = "{path}";

    private readonly IMirrorProvider _mirrors;
    private readonly UpdaterOptions _options;

    public MirrorFileUrlResolver(IMirrorProvider mirrors, UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(mirrors);
        ArgumentNullException.ThrowIfNull(options);

        _mirrors = mirrors;
        _options = options;
    }

    public ValueTask<IReadOnlyList<FileSource>> ResolveAsync(ManifestFile file, GameManifest manifest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(manifest);

        if (string.IsNullOrWhiteSpace(file.RemotePath))
        {
            // Пустой адрес — порча манифеста, а не ответ зеркала: обращаться ни к кому
            // не следует, хотя имя повреждённого файла в сообщении уже есть.
            throw new ArgumentException($"У файла «{file.LocalPath}» пустой адрес на сервере.", nameof(file));
        }

        ct.ThrowIfCancellationRequested();
        return ValueTask.FromResult(Resolve(file, manifest));
    }

    /// <summary>
    /// Абсолютный адрес файла используется как есть. Иначе адрес строится от каждого
    /// зеркала: сначала от настроенных в текущем порядке, затем от зеркал манифеста.
    /// </summary>
    private IReadOnlyList<FileSource> Resolve(ManifestFile file, GameManifest manifest)
    {
        Uri? absolute = MirrorProvider.TryParseHttpUri(file.RemotePath);
        if (absolute is not null)
        {
            // An absolute address bypasses every mirror and yields exactly one source.
            return [new FileSource(absolute, Mirror: null)];
        }

        string relative = BuildRelativePath(file.RemotePath);

        List<FileSource> sources = [];
        HashSet<Uri> seen = [];
        HashSet<Uri> seenBases = [];
        foreach (MirrorEndpoint mirror in _mirrors.GetOrderedMirrors())
        {
            Uri baseUri = MirrorProvider.NormalizeBaseUri(mirror.BaseUri);
            // Базовый адрес запоминается, чтобы то же зеркало из манифеста не добавилось повторно.
            seenBases.Add(baseUri);
            Uri fileUri = new(baseUri, relative);
            // Two configured mirrors that normalize to one base give one source. The earlier one
            // is kept.
            if (seen.Add(fileUri))
            {
                sources.Add(new FileSource(fileUri, mirror));
            }
        }

        // Затем зеркала из манифеста, которых нет среди настроенных.
        foreach (Uri fallback in manifest.Mirrors ?? [])
        {
            if (fallback is null || !MirrorProvider.IsHttp(fallback))
            {
                continue;
            }

            Uri baseUri = MirrorProvider.NormalizeBaseUri(fallback);
            if (!seenBases.Add(baseUri))
            {
                continue;
            }

            Uri fileUri = new(baseUri, relative);
            if (seen.Add(fileUri))
            {
                sources.Add(new FileSource(fileUri, new MirrorEndpoint(baseUri.Host, baseUri)));
            }
        }

        // The list is empty when there are no configured mirrors and no usable manifest mirrors.
        return sources;
    }

    /// <summary>
    /// Относительный адрес файла по шаблону <see cref="UpdaterOptions.FileUrlTemplate"/>:
    /// обратные косые черты заменяются прямыми, а каждый сегмент пути экранируется.
    /// </summary>
    internal string BuildRelativePath(string remotePath)
    {
        // A null template is rejected like one without {path}. This is checked only for relative
        // paths.
        string template = _options.FileUrlTemplate ?? string.Empty;
        if (!template.Contains(PathPlaceholder, StringComparison.Ordinal))
        {
            throw new UpdaterConfigurationException("Шаблон fileUrlTemplate должен содержать {path}.");
        }

        string path = remotePath.Trim().Replace('\\', '/').TrimStart('/');
        // A path made only of slashes, such as "\\", gets past the whitespace check in
        // ResolveAsync but is empty here.
        if (path.Length == 0)
        {
            throw new ArgumentException($"Пустой адрес файла на сервере: «{remotePath}».", nameof(remotePath));
        }
        // Segments are escaped one by one so that slashes stay separators. "a b/c.pak" becomes
        // "a%20b/c.pak".
        string encoded = string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

        // A leading slash would make the Uri constructor on 64 and 85 drop the base path. With
        // base path /game/, "/files/{path}" would resolve under /files/, not /game/files/.
        return template.Replace(PathPlaceholder, encoded, StringComparison.Ordinal).TrimStart('/');
    }
}
