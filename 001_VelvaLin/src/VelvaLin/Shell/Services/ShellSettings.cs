/*
 * Immutable shell settings; omitted FirstRunCompleted becomes true and omitted ConsentVersion
 * becomes zero.
 */
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

public sealed record ShellSettings(
    string GamePath,
    string Language,
    string GameLanguage,
    bool SpeedLimitEnabled,
    int SpeedLimitMBps,
    AfterLaunchAction AfterLaunch,
    bool FirstRunCompleted = true,
    int ConsentVersion = 0);
