/*
 * Fetches an optional patch.json that sits beside the manifest on the first mirror, and reads it
 * into a positive version number, an optional date and optional trimmed notes. FetchAsync gets the
 * manifest address from ManifestStamp.ManifestUri and resolves FileName against it, so a manifest
 * at …/game/manifest.json yields …/game/patch.json. It then downloads under a 6-second timeout and
 * a 16 KiB cap, and hands the bytes to Parse. Any failure other than the caller cancelling gives
 * null rather than an exception.
 */
namespace VelvaLin.Updater.Manifest;

using System.Net.Http;
using System.Text;
using System.Text.Json;
using Options;
using Models;

public sealed record PatchInfo(int Version, DateTimeOffset? Date, string? Notes)
{
    public const string FileName = "patch.json";
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);
    private const int MaxBytes = 16 * 1024;

    public static async Task<PatchInfo?> FetchAsync(HttpClient http, UpdaterOptions options,
        IReadOnlyList<MirrorEndpoint> mirrors, string? cacheKey, CancellationToken ct)
    {
        if (mirrors.Count == 0 || ManifestStamp.ManifestUri(options, mirrors[0]) is not { } manifest)
        {
            return null;
        }
        var uri = new Uri(manifest, FileName);
        if (!string.IsNullOrEmpty(cacheKey))
        {
            // The query replaces any query the manifest address had. Its value is the first 12
            // uppercase hex characters of the SHA-256 of cacheKey, so the key itself is never sent
            // and a different key gives a different URL.
            uri = new UriBuilder(uri) { Query = "s=" + Uri.EscapeDataString(Hash(cacheKey)) }.Uri;
        }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(Timeout);
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // A missing Content-Length makes the comparison false, so the size is checked again
            // after reading.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaxBytes)
            {
                return null;
            }
            var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            return bytes.Length > MaxBytes ? null : Parse(bytes);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The filter lets the caller's cancellation propagate, while the local 6-second
            // timeout, network errors and HTTP failures all end here as null.
            return null;
        }
    }

    /// <summary>
    /// Returns null unless the root is an object whose version is an Int32 number above zero. For
    /// example, 1.5, 3000000000 and 0 are all rejected. A missing or unparseable date only leaves
    /// Date null, and notes that are empty after trimming become null.
    /// </summary>
    public static PatchInfo? Parse(ReadOnlySpan<byte> json)
    {
        try
        {
            using var document = JsonDocument.Parse(json.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var versionElement) ||
                versionElement.ValueKind != JsonValueKind.Number ||
                !versionElement.TryGetInt32(out var version) ||
                version <= 0)
            {
                return null;
            }
            DateTimeOffset? date = root.TryGetProperty("date", out var dateElement) &&
                dateElement.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(dateElement.GetString(), out var parsed)
                ? parsed
                : null;
            var notes = root.TryGetProperty("notes", out var notesElement) &&
                notesElement.ValueKind == JsonValueKind.String
                ? notesElement.GetString()?.Trim()
                : null;
            return new PatchInfo(version, date, string.IsNullOrEmpty(notes) ? null : notes);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Hash(string value)
    {
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..12];
    }
}
