namespace VelvaLin.Updater.Models;

public enum VerifyMode
{
    Quick = 0,

    /// <summary>
    /// Hashes even when an entry's size and timestamp validate.
    /// </summary>
    Full = 1
}
