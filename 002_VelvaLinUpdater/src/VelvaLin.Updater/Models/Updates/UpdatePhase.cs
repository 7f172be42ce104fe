/*
 * Numbered stages of an update pass, from idle to completed or failed.
 */
namespace VelvaLin.Updater.Models;

public enum UpdatePhase
{
    Idle = 0,
    FetchingManifest = 1,
    Verifying = 2,
    Downloading = 3,
    Completed = 4,
    Failed = 5
}
