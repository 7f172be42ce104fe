/*
 * Routes writes through a uniquely named temp file beside the destination, flushed to disk, then
 * handed to the replacer, which defaults to a move with overwrite.
 */
using VelvaLin.Updater.Abstractions;

namespace VelvaLin.Updater.Install;

/// <summary>Writes a temporary file beside the destination, flushes it to disk, then moves it over the destination.</summary>
public sealed class AtomicFileWriter : IAtomicFileWriter
{
    private readonly IAtomicFileReplacer _replacer;

    public AtomicFileWriter(IAtomicFileReplacer? replacer = null)
    {
        _replacer = replacer ?? new AtomicFileReplacer();
    }

    public void WriteAllBytes(string path, ReadOnlySpan<byte> content)
    {
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // A fresh GUID plus CreateNew keeps concurrent writes to one path off a shared temp file.
        var temp = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: true);
            }

            _replacer.Replace(temp, fullPath);
        }
        finally
        {
            // Cleans up after a failed write or replace; a successful move leaves no temp file.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }
}
