using System.Net;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Net;

/// <summary>
/// HTTP clients of the updater. The clients have no overall timeout: <see cref="HttpRemoteFileClient"/> limits the wait
/// for headers and <see cref="ReadTimeoutStream"/> the silence in a body, so a long download is never cut as such.
/// </summary>
internal static class UpdaterHttpClientFactory
{
    /// <summary>Client for manifests and whole-file downloads.</summary>
    public static HttpClient Create(
        UpdaterOptions options, IReadOnlyList<IRequestDecorator>? decorators, HttpMessageHandler? handler)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A handler from the caller may be shared by both clients, so it is not theirs to dispose.
        var ownsHandler = handler is null;
        HttpMessageHandler inner = handler ?? new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(Math.Max(1, options.ConnectTimeoutSeconds)),
            AutomaticDecompression = DecompressionMethods.None,
        };

        if (decorators is { Count: > 0 })
        {
            inner = new RequestDecoratingHandler(decorators, inner);
            ownsHandler = true;
        }

        return new HttpClient(inner, ownsHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher,
        };
    }

    /// <summary>Client with its own connection pool, for the short ranged requests of fragmented mirrors.</summary>
    public static HttpClient CreateFragmented(
        UpdaterOptions options, IReadOnlyList<IRequestDecorator>? decorators, HttpMessageHandler? handler)
        => Create(options, decorators, handler);
}
