/*
 * Holds shell settings only in memory for demo mode: Load returns the current value and Save
 * replaces it, so nothing is written to disk and changes vanish on exit.
 */
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

/// <summary>Демо-режим: ничего не пишет на диск — конфиг ядра не затронут.</summary>
public sealed class InMemorySettingsStore : ISettingsStore
{
    private ShellSettings _settings = new(
        GamePath: @"C:\Games\Light of Elcardia",
        Language: "en",
        GameLanguage: "en",
        SpeedLimitEnabled: false,
        SpeedLimitMBps: 20,
        AfterLaunch: AfterLaunchAction.MinimizeToTray,
        FirstRunCompleted: true,
        ConsentVersion: 0);

    public ShellSettings Load() => _settings;
    /// <summary>
    /// Replaces the whole value without validation or merging, so the next Load returns exactly
    /// what was passed.
    /// </summary>
    public void Save(ShellSettings settings) => _settings = settings;
}
