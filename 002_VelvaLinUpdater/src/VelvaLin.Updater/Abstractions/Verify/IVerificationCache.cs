/*
 * Stores hashes looked up by path, size, UTC write time and algorithm, with per-path removal,
 * loading and saving.
 */
namespace VelvaLin.Updater.Abstractions;

public interface IVerificationCache
{
    bool TryGetHash(string fullPath, long size, DateTime lastWriteTimeUtc, string algorithm, out string? hash);

    void SetHash(string fullPath, long size, DateTime lastWriteTimeUtc, string algorithm, string hash);

    void Remove(string fullPath);

    void Load();

    void Save();
}
