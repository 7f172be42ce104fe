/*
 * Gives mirror endpoints in order and takes success or failure reports per mirror.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IMirrorProvider
{
    IReadOnlyList<MirrorEndpoint> GetOrderedMirrors();

    void ReportFailure(MirrorEndpoint mirror);

    void ReportSuccess(MirrorEndpoint mirror);
}
