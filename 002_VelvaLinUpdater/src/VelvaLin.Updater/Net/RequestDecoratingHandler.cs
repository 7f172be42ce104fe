/*
 * Runs every outgoing request through a fixed list of decorators, in order, before handing it to
 * the inner handler, on both the asynchronous and synchronous send paths. The list is copied into
 * an array once, at construction, so both paths see the same decorators.
 */
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Net;

/// <summary>
/// Обработчик, который перед отправкой прогоняет запрос через цепочку <see cref="IRequestDecorator"/>.
/// </summary>
/// <remarks>
/// Декораторы вызываются по порядку при каждом проходе запроса через обработчик.
/// </remarks>
public sealed class RequestDecoratingHandler : DelegatingHandler
{
    private readonly IRequestDecorator[] _decorators;

    public RequestDecoratingHandler(IEnumerable<IRequestDecorator> decorators)
    {
        // A null list gives an empty array, so the handler then just forwards requests.
        _decorators = Materialize(decorators);
    }

    public RequestDecoratingHandler(IEnumerable<IRequestDecorator> decorators, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _decorators = Materialize(decorators);
    }

    /// <summary>Упорядоченный перечень декораторов.</summary>
    public IReadOnlyList<IRequestDecorator> Decorators => _decorators;

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Each decorator is awaited before the next one starts; if any throws, the request is not
        // sent.
        foreach (var d in _decorators)
            await d.DecorateAsync(request, cancellationToken).ConfigureAwait(false);

        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override HttpResponseMessage Send(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        foreach (var d in _decorators)
        {
            var vt = d.DecorateAsync(request, cancellationToken);
            // An incomplete ValueTask must not be blocked on directly, so it is turned into a Task
            // first.
            if (vt.IsCompleted)
                vt.GetAwaiter().GetResult();
            else
                vt.AsTask().GetAwaiter().GetResult();
        }

        return base.Send(request, cancellationToken);
    }

    private static IRequestDecorator[] Materialize(IEnumerable<IRequestDecorator> decorators)
    {
        if (decorators is null)
            return [];

        var result = decorators.ToArray();
        // A null entry is rejected here, at construction, rather than failing later during a send.
        if (Array.IndexOf(result, null) >= 0)
            throw new ArgumentException("Список декораторов запросов содержит null.", nameof(decorators));

        return result;
    }
}
