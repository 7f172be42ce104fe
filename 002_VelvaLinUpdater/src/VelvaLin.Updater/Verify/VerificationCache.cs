/*
 * Keeps file hashes in memory and on disk so unchanged files need not be hashed again. Callers
 * Load once to fill the dictionary from JSON, look up and record hashes with TryGetHash and
 * SetHash, and call Save. Save writes through the atomic writer only when an entry was added,
 * changed or removed since the last Load or Save.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Internal;

namespace VelvaLin.Updater.Verify;

/// <summary>
/// Hashes of installed files keyed by full path, valid while the file's size, last write time and the hash algorithm
/// stay the same. Kept in verify-cache.json; a missing or unreadable file is an empty cache.
/// </summary>
public sealed class VerificationCache : IVerificationCache
{
    private readonly string _filePath;
    private readonly IAtomicFileWriter _writer;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(ClientPaths.PathComparer);
    /// <summary>
    /// Set by SetHash and Remove, cleared by Load and Save.
    /// </summary>
    private volatile bool _changed;

    public VerificationCache(string filePath, IAtomicFileWriter writer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentNullException.ThrowIfNull(writer);
        _filePath = filePath;
        _writer = writer;
    }

    public bool TryGetHash(string fullPath, long size, DateTime lastWriteTimeUtc, string algorithm, out string? hash)
    {
        // A hit needs matching path (by ClientPaths.PathComparer), exact size and last write time,
        // and algorithm name ignoring case. For example, a file rewritten at the same size but
        // with a new timestamp misses.
        if (_entries.TryGetValue(fullPath, out var entry)
            && entry.Size == size
            && entry.LastWriteUtc == lastWriteTimeUtc
            && string.Equals(entry.Algorithm, algorithm, StringComparison.OrdinalIgnoreCase))
        {
            hash = entry.Hash;
            return true;
        }

        hash = null;
        return false;
    }

    public void SetHash(string fullPath, long size, DateTime lastWriteTimeUtc, string algorithm, string hash)
    {
        var entry = new Entry(size, lastWriteTimeUtc, algorithm, hash);
        // Records compare by value, so storing an identical entry again leaves the flag unset and
        // avoids a needless rewrite.
        if (!_entries.TryGetValue(fullPath, out var old) || old != entry)
        {
            _entries[fullPath] = entry;
            _changed = true;
        }
    }

    public void Remove(string fullPath)
    {
        if (_entries.TryRemove(fullPath, out _))
            _changed = true;
    }

    public void Load()
    {
        _entries.Clear();
        _changed = false;
        try
        {
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllBytes(_filePath));
            foreach (var (path, entry) in loaded ?? [])
            {
                // Entries without a hash or algorithm are dropped, so a hit from disk never yields
                // a null hash.
                if (entry?.Hash is not null && entry.Algorithm is not null)
                    _entries[path] = entry;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // No cache or an unreadable one: every file is hashed again.
        }
    }

    public void Save()
    {
        if (!_changed)
            return;

        _changed = false;
        // The sorted copy orders entries by key, so the file's layout is stable between saves.
        _writer.WriteAllBytes(_filePath, JsonSerializer.SerializeToUtf8Bytes(new SortedDictionary<string, Entry>(_entries)));
    }

    private sealed record Entry(long Size, DateTime LastWriteUtc, string Algorithm, string Hash);
}
