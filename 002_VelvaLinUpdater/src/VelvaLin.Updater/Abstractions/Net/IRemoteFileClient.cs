/*
 * Fetches a remote resource as text, or opens it from a byte offset.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IRemoteFileClient
{
    Task<string> GetStringAsync(Uri uri, CancellationToken ct);
    Task<RemoteContent> OpenReadAsync(Uri uri, long offset, CancellationToken ct);
}
