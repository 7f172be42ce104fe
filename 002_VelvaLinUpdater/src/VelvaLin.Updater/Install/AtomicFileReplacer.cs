using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Install;

/// <summary>Replaces a file by one move with overwrite: the destination is the old file or the new one, never a mix.</summary>
public sealed class AtomicFileReplacer : IAtomicFileReplacer
{
    public void Replace(string sourcePath, string destinationPath)
        => File.Move(sourcePath, destinationPath, overwrite: true);
}
