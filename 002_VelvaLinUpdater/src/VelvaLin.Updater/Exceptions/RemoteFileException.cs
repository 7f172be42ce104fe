/*
 * Describes a failed mirror request by URI, optional HTTP status and a transient flag, and builds
 * a message from them when the caller gives none.
 */
using System.Net;

namespace VelvaLin.Updater.Exceptions;

/// <summary>A request to a mirror failed; <see cref="IsTransient"/> tells whether retrying the same source may help.</summary>
public sealed class RemoteFileException : UpdaterException
{
    public RemoteFileException(
        Uri uri,
        HttpStatusCode? statusCode = null,
        bool transient = false,
        string? message = null,
        Exception? innerException = null)
        : base(message ?? DefaultMessage(uri, statusCode), innerException)
    {
        Uri = uri;
        StatusCode = statusCode;
        IsTransient = transient;
    }

    public Uri Uri { get; }

    public HttpStatusCode? StatusCode { get; }

    public bool IsTransient { get; }

    /// <summary>
    /// A status such as 503 is printed as its number along with the host and path; without a
    /// status, the text names only the path and host.
    /// </summary>
    private static string DefaultMessage(Uri uri, HttpStatusCode? statusCode)
        => statusCode is { } code
            ? $"Сервер {uri.Host} ответил {(int)code} на запрос {uri.AbsolutePath}."
            : $"Не удалось получить {uri.AbsolutePath} с {uri.Host}.";
}
