/*
 * Running hash that takes appended byte spans and yields a string hash.
 */
namespace VelvaLin.Updater.Abstractions;

public interface IIncrementalFileHash
{
    void Append(ReadOnlySpan<byte> data);

    string GetHash();
}
