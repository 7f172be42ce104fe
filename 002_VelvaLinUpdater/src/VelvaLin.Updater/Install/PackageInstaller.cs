using System.IO.Compression;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Internal;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Install;

/// <summary>
/// Puts a downloaded file in its place. A Raw package is the file itself; a Zip package holds the file as its single
/// entry and is unpacked beside the target under the reserved <c>.zallarex-stage</c> suffix. Either way size and hash
/// are checked against the manifest before the file atomically replaces the installed one.
/// </summary>
public sealed class PackageInstaller : IPackageInstaller
{
    /// <summary>Reserved suffix of the unpacked file beside its target; a manifest may not use it.</summary>
    internal const string StageSuffix = ".zallarex-stage";

    private readonly UpdaterOptions _options;
    private readonly IAtomicFileReplacer _replacer;

    public PackageInstaller(UpdaterOptions options, IAtomicFileReplacer replacer)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(replacer);
        _options = options;
        _replacer = replacer;
    }

    public async Task<InstalledFile> InstallAsync(
        ManifestFile file, string packagePath, string clientDirectory, IFileHasher hasher, CancellationToken ct)
    {
        var target = ClientPaths.ResolveUnderRoot(clientDirectory, file.LocalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        var source = packagePath;
        string hash;
        try
        {
            if (_options.PackageFormat == PackageFormat.Zip)
            {
                source = target + StageSuffix;
                hash = await UnpackAsync(file, packagePath, source, hasher, ct).ConfigureAwait(false);
            }
            else
            {
                hash = await hasher.ComputeAsync(packagePath, null, ct).ConfigureAwait(false);
            }

            var size = new FileInfo(source).Length;
            if (size != file.Size)
                throw new IntegrityException(
                    $"Файл «{file.LocalPath}» повреждён: размер {size} байт, ожидалось {file.Size} байт.");
            if (!string.Equals(hash, file.Hash, StringComparison.Ordinal))
                throw new IntegrityException(
                    $"Файл «{file.LocalPath}» повреждён: контрольная сумма {hash}, ожидалась {file.Hash}.");

            _replacer.Replace(source, target);
        }
        finally
        {
            if (source != packagePath && File.Exists(source))
                File.Delete(source);
        }

        var installed = new FileInfo(target);
        return new InstalledFile(installed.FullName, installed.Length, installed.LastWriteTimeUtc, hash);
    }

    /// <summary>Extracts the single entry of the package to <paramref name="stagePath"/>, hashing it on the way.</summary>
    private static async Task<string> UnpackAsync(
        ManifestFile file, string packagePath, string stagePath, IFileHasher hasher, CancellationToken ct)
    {
        try
        {
            using var archive = ZipFile.OpenRead(packagePath);
            var entries = archive.Entries.Where(e => !e.FullName.EndsWith('/')).ToList();
            if (entries.Count != 1)
                throw new IntegrityException(
                    $"Пакет файла «{file.LocalPath}» должен содержать один файл, а содержит {entries.Count}.");

            var hash = hasher.CreateIncremental();
            var buffer = new byte[81920];
            await using (var input = entries[0].Open())
            await using (var output = new FileStream(stagePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    hash.Append(buffer.AsSpan(0, read));
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }

            return hash.GetHash();
        }
        catch (InvalidDataException ex)
        {
            throw new IntegrityException($"Пакет файла «{file.LocalPath}» повреждён: {ex.Message}");
        }
    }
}
