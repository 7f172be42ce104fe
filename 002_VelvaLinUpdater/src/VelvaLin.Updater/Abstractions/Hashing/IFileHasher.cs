namespace VelvaLin.Updater.Abstractions;

public interface IFileHasher
{
    string Algorithm { get; }

    /// <summary>
    /// Hashes <paramref name="filePath"/>, reporting the bytes read through <paramref name="onBytesRead"/>.
    /// </summary>
    Task<string> ComputeAsync(string filePath, Action<long>? onBytesRead, CancellationToken ct);

    /// <summary>
    /// Running hash over bytes the caller already holds. One hasher belongs to one stream.
    /// </summary>
    IIncrementalFileHash CreateIncremental();

    /// <summary>
    /// Canonical form of a hash, used wherever two hashes are compared or stored as keys.
    /// </summary>
    string Normalize(string hash);
}
