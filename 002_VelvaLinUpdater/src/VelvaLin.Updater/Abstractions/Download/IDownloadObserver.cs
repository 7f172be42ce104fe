using VelvaLin.Updater.Models;

namespace VelvaLin.Updater.Abstractions;

/// <summary>
/// Observation points exposed by the resumable download machinery to whoever drives a
/// batch, so accounting (for instance, the measurement of the actual bandwidth) stays
/// correct under partial downloads and replays.
/// </summary>
public interface IDownloadObserver
{
    /// <summary>
    /// Invoked immediately before the first bytes of a request attempt are transferred.
    /// </summary>
    /// <param name="source">Source selected for the attempt.</param>
    /// <param name="resumeOffset">Bytes that already existed locally and are therefore not downloaded from the origin.</param>
    /// <param name="totalLength">Declared total length of the attempt, when the server revealed it.</param>
    void OnAttemptStarted(FileSource source, long resumeOffset, long? totalLength);

    /// <summary>
    /// Bytes read from the network and persisted in the partial file.
    /// </summary>
    void OnBytesWritten(int count);

    /// <summary>
    /// Bytes that a failed attempt had already downloaded but that have been discarded.
    /// Accounting that measures throughput must remove them.
    /// </summary>
    void OnBytesDiscarded(long count);
}
