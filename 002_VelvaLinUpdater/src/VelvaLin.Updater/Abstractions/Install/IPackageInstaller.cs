/*
 * Installs one manifest file's package into a client directory using a supplied hasher.
 */
using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

public interface IPackageInstaller
{
    Task<InstalledFile> InstallAsync(ManifestFile file, string packagePath, string clientDirectory, IFileHasher hasher, CancellationToken ct);
}
