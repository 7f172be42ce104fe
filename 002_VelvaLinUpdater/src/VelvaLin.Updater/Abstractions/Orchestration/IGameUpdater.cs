/*
 * Runs one update request, optionally reporting progress, and returns its result.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IGameUpdater
{
    Task<UpdateResult> UpdateAsync(UpdateRequest request, IProgress<UpdateProgress>? progress, CancellationToken ct);
}
