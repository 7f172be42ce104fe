namespace VelvaLin.Updater.Install;

/// <summary>
/// Classified result of running the official Visual C++ redistributable installer.
/// </summary>
public enum VcRedistOutcome
{
    /// <summary>Exit code 0: the runtime has been installed or repaired.</summary>
    Installed,

    /// <summary>Exit code 3010 (ERROR_SUCCESS_REBOOT_REQUIRED): the runtime has been repaired but a
    /// restart is pending for full effect. The launcher never initiates the restart.</summary>
    RebootRequired,

    /// <summary>Exit code 1602 (ERROR_INSTALL_USEREXIT): the operator declined the UAC prompt.</summary>
    Cancelled,

    /// <summary>Exit code 1618 (ERROR_INSTALL_ALREADY_RUNNING): another MSI installation owns the
    /// installation lock.</summary>
    Busy,

    /// <summary>Any other exit code, including a failed launch, a timeout or an unidentified status.</summary>
    Failed
}
