/*
 * Works out where the manifest lives and builds a change stamp from its HTTP metadata without
 * downloading the body. FetchAsync sends a HEAD request to the first mirror only, with a 6-second
 * timeout, and passes the response headers to From. Both no usable address and any failure other
 * than caller cancellation give null.
 */
namespace VelvaLin.Updater.Manifest;

using System.Net.Http.Headers;
using Options;
using Models;

public static class ManifestStamp
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    public static Uri? ManifestUri(UpdaterOptions options, MirrorEndpoint mirror)
    {
        if (string.IsNullOrWhiteSpace(options.ManifestUrl))
        {
            return null;
        }
        if (!Uri.TryCreate(options.ManifestUrl, UriKind.Absolute, out var absolute))
        {
            return new Uri(mirror.BaseUri, options.ManifestUrl.TrimStart('/'));
        }
        return absolute;
    }

    /// <summary>
    /// Joins mirror name, Last-Modified as a UTC round-trip string, Content-Length and ETag with
    /// "|", and writes "-" for each missing part, for example "main|-|1024|\"abc\"". With neither
    /// Last-Modified nor ETag present it returns null.
    /// </summary>
    public static string? From(string mirror, HttpContentHeaders content, HttpResponseHeaders response)
    {
        var modified = content.LastModified?.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
        var tag = response.ETag?.Tag;
        if (modified is null && tag is null)
        {
            return null;
        }
        return string.Join(
            "|",
            mirror,
            modified ?? "-",
            content.ContentLength?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
            tag ?? "-");
    }

    public static async Task<string?> FetchAsync(
        HttpClient http,
        UpdaterOptions options,
        IReadOnlyList<MirrorEndpoint> mirrors,
        CancellationToken ct)
    {
        if (mirrors.Count == 0)
        {
            return null;
        }
        var uri = ManifestUri(options, mirrors[0]);
        if (uri is null)
        {
            return null;
        }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            using var request = new HttpRequestMessage(HttpMethod.Head, uri);
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            return response.IsSuccessStatusCode ? From(mirrors[0].Name, response.Content.Headers, response.Headers) : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
