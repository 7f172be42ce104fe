/*
 * Adapts SHA-256 to the stream hasher: each file gets a fresh Incremental wrapping
 * IncrementalHash, and Normalize accepts an expected hash only as 64 hex digits.
 */
using System.Security.Cryptography;
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Hashing;

/// <summary>SHA-256, written as 64 lowercase hex digits.</summary>
public sealed class Sha256FileHasher : StreamFileHasher
{
    public override string Algorithm => "sha256";

    public override IIncrementalFileHash CreateIncremental() => new Incremental();

    public override string Normalize(string hash) => NormalizeHex(hash, 64);

    private sealed class Incremental : IIncrementalFileHash
    {
        private readonly IncrementalHash _sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public void Append(ReadOnlySpan<byte> data) => _sha.AppendData(data);

        /// <summary>
        /// The 32-byte digest becomes 64 lowercase hex digits, the same form Normalize produces.
        /// </summary>
        public string GetHash() => Convert.ToHexStringLower(_sha.GetHashAndReset());
    }
}
