namespace VelvaLin.Updater.Abstractions;

/// <summary>
/// Writes a file so that at no observable instant the destination contains a partial content:
/// either the previous version or the new one.
/// </summary>
public interface IAtomicFileWriter
{
    void WriteAllBytes(string path, ReadOnlySpan<byte> content);
}
