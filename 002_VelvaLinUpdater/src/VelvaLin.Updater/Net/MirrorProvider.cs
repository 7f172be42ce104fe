using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Holds the configured mirrors, the preferred order and the set of failed mirrors. All mutable
/// state is read and written under _lock. Mirrors are keyed by the normalized BaseUri of a
/// configured endpoint.
/// </summary>
public sealed class MirrorProvider : IMirrorProvider
{
    private readonly MirrorEndpoint[] _mirrors;
    private readonly object _lock = new();

    /// <summary>Сбойные зеркала с порядковым номером их последнего сбоя.</summary>
    private readonly Dictionary<Uri, long> _degraded = new();

    /// <summary>
    /// Порядок зеркал, заданный <see cref="SetPreferredOrder"/>; по умолчанию — порядок настроек.
    /// </summary>
    private MirrorEndpoint[] _preferred;
    /// <summary>
    /// Only grows, so each failure gets a higher number than any earlier one. Example: A fails (1),
    /// B fails (2), A fails again (3); the failed tail is then B, A.
    /// </summary>
    private long _failureSequence;

    public MirrorProvider(UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _mirrors = BuildEndpoints(options.Mirrors);
        Mirrors = Array.AsReadOnly(_mirrors);
        // _preferred is only ever replaced, never written into, so sharing the array with Mirrors
        // keeps the configured order intact.
        _preferred = _mirrors;
    }

    public IReadOnlyList<MirrorEndpoint> Mirrors { get; }

    public void SetPreferredOrder(IEnumerable<MirrorEndpoint> order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Mirrors that are not configured or not http(s) drop out here. A repeated mirror keeps
        // its first position. An empty order leaves the settings order.
        var withKey = order
            .Select(FindKey)
            .OfType<Uri>()
            .Distinct()
            .ToList();

        lock (_lock)
        {
            // Сначала переданные зеркала в заданном порядке, затем остальные — в порядке настроек.
            _preferred = withKey
                .Select(k => _mirrors.First(m => m.BaseUri == k))
                .Concat(_mirrors.Where(m => !withKey.Contains(m.BaseUri)))
                .ToArray();
        }
    }

    /// <summary>
    /// Снимок порядка зеркал: исправные — в предпочтительном порядке, сбойные — в конце.
    /// </summary>
    public IReadOnlyList<MirrorEndpoint> GetOrderedMirrors()
    {
        lock (_lock)
        {
            if (_degraded.Count == 0)
            {
                // Returns a copy, so callers never see a later reordering.
                return _preferred.ToArray();
            }

            List<MirrorEndpoint> fresh = new(_mirrors.Length);
            List<(MirrorEndpoint Mirror, long Sequence)> stale = [];
            foreach (MirrorEndpoint mirror in _preferred)
            {
                if (_degraded.TryGetValue(mirror.BaseUri, out long sequence))
                {
                    stale.Add((mirror, sequence));
                }
                else
                {
                    fresh.Add(mirror);
                }
            }

            // Сбойные — по возрастанию номера сбоя: давно сбоившие раньше недавних.
            foreach ((MirrorEndpoint mirror, _) in stale.OrderBy(s => s.Sequence))
            {
                fresh.Add(mirror);
            }

            return fresh.ToArray();
        }
    }

    public void ReportFailure(MirrorEndpoint mirror)
    {
        ArgumentNullException.ThrowIfNull(mirror);

        Uri? key = FindKey(mirror);
        if (key is null)
        {
            return;
        }

        lock (_lock)
        {
            // A repeated failure gives a new, higher number, so that mirror moves to the end of
            // the failed group.
            _degraded[key] = ++_failureSequence;
        }
    }

    public void ReportSuccess(MirrorEndpoint mirror)
    {
        ArgumentNullException.ThrowIfNull(mirror);

        Uri? key = FindKey(mirror);
        if (key is null)
        {
            return;
        }

        lock (_lock)
        {
            // One success clears the failed mark entirely. Removing a mirror that is not marked
            // does nothing.
            _degraded.Remove(key);
        }
    }

    public bool IsDegraded(MirrorEndpoint mirror)
    {
        ArgumentNullException.ThrowIfNull(mirror);

        Uri? key = FindKey(mirror);
        if (key is null)
        {
            return false;
        }

        lock (_lock)
        {
            return _degraded.ContainsKey(key);
        }
    }

    /// <summary>
    /// Базовый адрес зеркала без строки запроса и с завершающей косой чертой; общий для
    /// <see cref="MirrorFileUrlResolver"/> и <see cref="MirrorProvider"/>.
    /// </summary>
    internal static Uri NormalizeBaseUri(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        // LeftPart(Path) отбрасывает строку запроса: ключи подписанных URL зеркала не должны
        // попадать ни в служебные списки, ни в журнал.
        string raw = uri.GetLeftPart(UriPartial.Path);
        return raw.EndsWith('/') ? new Uri(raw, UriKind.Absolute) : new Uri(raw + '/', UriKind.Absolute);
    }

    /// <summary>
    /// Абсолютный http(s)-адрес из строки либо null.
    /// </summary>
    internal static Uri? TryParseHttpUri(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Relative strings and other schemes such as ftp or file give null.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) || !IsHttp(uri))
        {
            return null;
        }

        return uri;
    }

    internal static bool IsHttp(Uri uri)
    {
        // Uri keeps the scheme in lower case, so an ordinal == is enough.
        return uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    /// <summary>
    /// Ключ — базовый адрес настроенного зеркала: зеркала сравниваются по адресу, а не по ссылке.
    /// </summary>
    private Uri? FindKey(MirrorEndpoint mirror)
    {
        if (mirror.BaseUri is null || !IsHttp(mirror.BaseUri))
        {
            return null;
        }

        // Normalizing first lets a query-bearing or slashless address match its configured key.
        Uri target = NormalizeBaseUri(mirror.BaseUri);
        foreach (MirrorEndpoint existing in _mirrors)
        {
            if (existing.BaseUri == target)
            {
                return existing.BaseUri;
            }
        }

        return null;
    }

    /// <summary>
    /// Зеркала из настроек: неверные адреса и повторы пропускаются, пустое имя заменяется
    /// именем хоста.
    /// </summary>
    private static MirrorEndpoint[] BuildEndpoints(IEnumerable<MirrorOptions>? configured)
    {
        var endpoints = new List<MirrorEndpoint>();
        var seen = new HashSet<Uri>();

        // Null settings give an empty array, so the provider has no mirrors.
        foreach (MirrorOptions option in configured ?? [])
        {
            if (option is null)
            {
                continue;
            }

            Uri? parsed = TryParseHttpUri(option.BaseUrl);
            if (parsed is null)
            {
                continue;
            }

            Uri target = NormalizeBaseUri(parsed);
            if (!seen.Add(target))
            {
                continue;
            }

            string name = string.IsNullOrWhiteSpace(option.Name) ? target.Host : option.Name.Trim();
            endpoints.Add(new MirrorEndpoint(name, target));
        }

        return endpoints.ToArray();
    }
}
