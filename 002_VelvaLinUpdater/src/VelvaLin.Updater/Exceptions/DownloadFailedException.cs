/*
 * Reports a file that no source delivered, keeping every attempt's error and surfacing the last
 * one.
 */
namespace VelvaLin.Updater.Exceptions;

/// <summary>Every source of a file failed; <see cref="Attempts"/> holds the error of each attempt.</summary>
public sealed class DownloadFailedException : UpdaterException
{
    public DownloadFailedException(string fileName, IEnumerable<Exception> attempts)
        : this(fileName, attempts.ToList())
    {
    }

    /// <summary>
    /// With no attempts, the message says no sources were available and the inner exception is
    /// null; otherwise the last attempt supplies both.
    /// </summary>
    private DownloadFailedException(string fileName, List<Exception> attempts)
        : base(attempts.Count == 0
                ? $"Не удалось скачать «{fileName}»: нет доступных источников."
                : $"Не удалось скачать «{fileName}»: {attempts[^1].Message}",
            attempts.Count == 0 ? null : attempts[^1])
    {
        Attempts = attempts;
    }

    public IReadOnlyList<Exception> Attempts { get; }
}
