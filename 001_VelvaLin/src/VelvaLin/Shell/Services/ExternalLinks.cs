/*
 * Loads a case-insensitive map of named launcher links from links.json, preferring an override
 * file over the embedded resource, and opens entries in the default browser. Load falls back to an
 * empty map on any read or parse failure, so lookups then return null and Open returns false. Open
 * adds an https prefix to scheme-less values and, like OpenUrl, accepts only absolute http or
 * https URLs.
 */
using System.Diagnostics;
using System.IO;
using VelvaLin.Core;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>Внешние ссылки лаунчера из <c>links.json</c>.</summary>
public sealed class ExternalLinks
{
    public const string FileName = "links.json";

    /// <summary>Ключи карты ссылок.</summary>
    public const string Website = "website";
    public const string Wiki = "wiki";

    public const string Support = "support";

    public const string SupportChat = "supportChat";

    public const string AccountPanel = "accountPanel";
    public const string Discord = "discord";
    public const string Telegram = "telegram";

    public const string VoteChest = "voteChest";

    public const string VcRedist = "vcRedist";

    /// <summary>
    /// Lets links.json contain comments and trailing commas without failing to parse.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly Dictionary<string, string> _links;

    /// <param name="links">Карта ключей и ссылок; пустые значения пропускаются.</param>
    public ExternalLinks(IReadOnlyDictionary<string, string>? links = null)
    {
        // Keys compare case-insensitively, so a later key differing only in case overwrites an
        // earlier one; blank values are dropped and the rest are trimmed.
        _links = new(StringComparer.OrdinalIgnoreCase);
        if (links != null)
            foreach ((string key, string? value) in links)
                if (!string.IsNullOrWhiteSpace(value))
                    _links[key] = value.Trim();
    }

    /// <summary>Читает <c>links.json</c>: файл-переопределение или встроенный ресурс.</summary>
    public static ExternalLinks Load()
    {
        try
        {
            var path = BundledConfig.OverridePath(FileName);
            // An override file wins over the embedded resource; a null result means neither
            // exists, which gives an empty map.
            var json = path is not null ? File.ReadAllText(path) : BundledConfig.ReadEmbedded(FileName);
            if (json is null)
                return new();
            return new(System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "links.json: не удалось прочитать внешние ссылки");
            return new();
        }
    }

    /// <summary>Открывает http(s)-ссылку в браузере по умолчанию.</summary>
    public static bool OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            // Shell execution hands the URL to the system's default handler; a failure here
            // returns false rather than throwing.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось открыть ссылку {Url}", uri.AbsoluteUri);
            return false;
        }
    }

    public string? Get(string key) => _links.TryGetValue(key, out var value) ? value : null;


    /// <summary>Открывает ссылку по ключу карты в браузере по умолчанию.</summary>
    public bool Open(string key)
    {
        var url = Get(key);
        if (url == null)
            return false;
        // Ссылка без схемы — дополняем https://
        if (!url.Contains("://", StringComparison.Ordinal))
            url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось открыть ссылку {Key}", key);
            return false;
        }
    }
}
