namespace VelvaLin.Updater.Reports;

/// <summary>
/// What the launcher should show for the game stop reason, so the UI switches on data rather than
/// inspecting the reason.
/// </summary>
public enum GameHelp
{
    /// <summary>No extra help, the launcher's generic wording applies.</summary>
    None,

    VcRuntime,

    VcRuntimeMissing
}
