/*
 * Adapts CRC-32 to the stream hasher: each file gets a fresh Incremental, and Normalize accepts an
 * expected checksum only as 8 hex digits.
 */
using System.IO.Hashing;
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Hashing;

/// <summary>CRC-32 (IEEE), written as 8 lowercase hex digits of the checksum value.</summary>
public sealed class Crc32FileHasher : StreamFileHasher
{
    public override string Algorithm => "crc32";

    public override IIncrementalFileHash CreateIncremental() => new Incremental();

    public override string Normalize(string hash) => NormalizeHex(hash, 8);

    private sealed class Incremental : IIncrementalFileHash
    {
        private readonly Crc32 _crc = new();

        public void Append(ReadOnlySpan<byte> data) => _crc.Append(data);

        /// <summary>
        /// x8 zero-pads, so 0x1F gives 0000001f.
        /// </summary>
        public string GetHash() => _crc.GetCurrentHashAsUInt32().ToString("x8");
    }
}
