namespace VelvaLin.Updater.Abstractions;

public interface IAtomicFileReplacer
{
    /// <summary>
    /// Moves <paramref name="sourcePath"/> over <paramref name="destinationPath"/> as one atomic operation:
    /// at no instant does the destination hold a partially written file.
    /// </summary>
    void Replace(string sourcePath, string destinationPath);
}
