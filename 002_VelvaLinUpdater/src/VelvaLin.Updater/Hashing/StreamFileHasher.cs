/*
 * Hashes a file in one sequential pass: ComputeAsync feeds each read into the incremental hash a
 * subclass supplies and reports that read's length, and NormalizeHex gives subclasses one check
 * for expected hash strings.
 */
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Hashing;

/// <summary>Reads a file once through an incremental hash, reporting the bytes of each read.</summary>
public abstract class StreamFileHasher : IFileHasher
{
    private const int BufferSize = 1024 * 1024;

    public abstract string Algorithm { get; }

    public abstract IIncrementalFileHash CreateIncremental();

    public abstract string Normalize(string hash);

    public async Task<string> ComputeAsync(string filePath, Action<long>? onBytesRead, CancellationToken ct)
    {
        var hash = CreateIncremental();
        var buffer = new byte[BufferSize];
        // Sharing ReadWrite and Delete lets the file be hashed while other handles hold it open
        // for writing or deletion.
        await using var stream = new FileStream(
            filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);

        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            hash.Append(buffer.AsSpan(0, read));
            // Passes this read's byte count, not a running total, so a caller sums them for
            // progress.
            onBytesRead?.Invoke(read);
        }

        return hash.GetHash();
    }

    /// <summary>Lowercase hex of <paramref name="hash"/> with an exact length; throws on anything else.</summary>
    protected static string NormalizeHex(string hash, int length)
    {
        ArgumentNullException.ThrowIfNull(hash);
        var hex = hash.Trim();
        // A 0x prefix in either case is dropped first, so "0X1f2e3d4c" passes for CRC-32 as
        // 1f2e3d4c.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex[2..];
        if (hex.Length != length || !hex.All(Uri.IsHexDigit))
            throw new FormatException($"Контрольная сумма «{hash}» должна состоять из {length} шестнадцатеричных цифр.");
        return hex.ToLowerInvariant();
    }
}
