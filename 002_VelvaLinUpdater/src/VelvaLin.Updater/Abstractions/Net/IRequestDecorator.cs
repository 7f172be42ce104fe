namespace VelvaLin.Updater.Abstractions;

using System.Net.Http;

/// <summary>
/// Mutates each outgoing request after the launcher has built its own headers,
/// so an implementation can add metadata (such as http headers) without having
/// to subclass the default HTTP transport.
/// </summary>
public interface IRequestDecorator
{
    ValueTask DecorateAsync(HttpRequestMessage request, CancellationToken ct);
}
