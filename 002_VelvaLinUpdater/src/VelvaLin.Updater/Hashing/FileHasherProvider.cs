/*
 * Maps an algorithm name, trimmed and case-insensitive, to a shared hasher; any other name, null
 * included, throws NotSupportedException.
 */
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Hashing;

/// <summary>Hashers by the manifest's algorithm name: "crc32" and "sha256", case-insensitive.</summary>
public sealed class FileHasherProvider : IFileHasherProvider
{
    /// <summary>
    /// Sharing is possible because hashing state lives in per-call incremental objects.
    /// </summary>
    private static readonly IFileHasher Crc32 = new Crc32FileHasher();
    private static readonly IFileHasher Sha256 = new Sha256FileHasher();

    public IFileHasher Get(string algorithm)
        => algorithm?.Trim().ToLowerInvariant() switch
        {
            "crc32" => Crc32,
            "sha256" => Sha256,
            _ => throw new NotSupportedException($"Неизвестный алгоритм контрольной суммы «{algorithm}»."),
        };
}
