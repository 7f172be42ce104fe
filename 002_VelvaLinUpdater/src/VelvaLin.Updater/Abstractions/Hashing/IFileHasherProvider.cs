/*
 * Looks up a file hasher by its algorithm name.
 */
namespace VelvaLin.Updater.Abstractions;

public interface IFileHasherProvider
{
    IFileHasher Get(string algorithm);
}
