/*
 * Maps one manifest file, within its manifest, to candidate download sources.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IFileUrlResolver
{
    ValueTask<IReadOnlyList<FileSource>> ResolveAsync(ManifestFile file, GameManifest manifest, CancellationToken ct);
}
