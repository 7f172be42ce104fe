namespace VelvaLin.Updater.Models;

public enum UpdateOutcome
{
    /// <summary>
    /// Every validated file already matched.
    /// </summary>
    UpToDate = 0,

    /// <summary>
    /// Files that did not match were downloaded and installed.
    /// </summary>
    Updated = 1,

    /// <summary>
    /// Listed content does not pass and nothing was downloaded.
    /// </summary>
    NeedsUpdate = 2,

    /// <summary>
    /// The pass did not complete.
    /// </summary>
    Failed = 3
}
