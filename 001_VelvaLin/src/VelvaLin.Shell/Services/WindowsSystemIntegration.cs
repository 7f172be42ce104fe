/*
 * Creates or removes per-user shortcuts on the desktop and in the Start menu Programs folder, and
 * a Run-key autostart entry, and reports each state by checking the file or registry value
 * directly. Apply pushes all three desired states, while RefreshPaths rewrites only the entries
 * that currently exist so they point at the current launcher path. Creating or enabling needs a
 * known launcher path, but removals proceed without one.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Реальные ярлыки и автозапуск для текущего пользователя. Ярлык — через WScript.Shell
/// (Windows Script Host), без ссылки на COM-сборку: COM-объект берётся динамически
/// и тут же освобождается.
/// Автозапуск — значение в ключе Run текущего пользователя.
/// Каждая операция завёрнута: при сбое пишется предупреждение в лог,
/// исключение наружу не выходит.
/// </summary>
public sealed class WindowsSystemIntegration : ISystemIntegration
{
    /// <summary>
    /// Appended after the quoted exe path in the Run value, giving a command like "&lt;exe&gt;"
    /// --autostart.
    /// </summary>
    public const string AutostartArg = "--autostart";

    private const string ShortcutName = "VelvaLin.lnk";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "VelvaLin";

    private static string DesktopPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    private static string StartMenuPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);

    private static string? ExePath => VelvaLin.Core.LauncherExe.Path;

    public bool DesktopShortcut => File.Exists(DesktopPath);

    public bool StartMenuShortcut => File.Exists(StartMenuPath);

    public bool Autostart
    {
        get
        {
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(RunKeyPath);

            // A missing key yields null and reads as off; a value of a non-string type also counts
            // as off.
            return run?.GetValue(RunValueName) is string;
        }
    }

    public void Apply(bool desktopShortcut, bool startMenuShortcut, bool autostart)
    {
        SetShortcut(DesktopPath, desktopShortcut);
        SetShortcut(StartMenuPath, startMenuShortcut);
        SetAutostart(autostart);
    }

    /// <summary>
    /// Entries that are absent stay absent; present ones are rewritten with the current ExePath.
    /// </summary>
    public void RefreshPaths()
    {
        if (DesktopShortcut)
        {
            SetShortcut(DesktopPath, true);
        }

        if (StartMenuShortcut)
        {
            SetShortcut(StartMenuPath, true);
        }

        if (Autostart)
        {
            SetAutostart(true);
        }
    }

    private static void SetShortcut(string path, bool enabled)
    {
        try
        {
            if (!enabled)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }

            var exe = ExePath;
            if (exe is null)
            {
                // An unknown exe path makes enabling a silent no-op, with no warning logged.
                return;
            }

            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                ?? throw new InvalidOperationException("WScript.Shell недоступен");
            var shell = Activator.CreateInstance(shellType)!;
            try
            {
                dynamic dynShell = shell;
                dynamic shortcut = dynShell.CreateShortcut(path);
                shortcut.TargetPath = exe;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
                // The ",0" suffix selects the first icon resource inside the exe.
                shortcut.IconLocation = exe + ",0";
                shortcut.Description = "Light of Elcardia — лаунчер";
                shortcut.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "Ярлык {Path}: не удалось {Action}", path, enabled ? "создать" : "удалить");
        }
    }

    private static void SetAutostart(bool enabled)
    {
        try
        {
            using RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // When enabling with a null exe path, neither branch runs and any existing value is
            // kept.
            if (enabled && ExePath is { } exe)
            {
                run.SetValue(RunValueName, $"\"{exe}\" {AutostartArg}");
            }
            else if (!enabled)
            {
                // Passing false means a missing value is not treated as an error.
                run.DeleteValue(RunValueName, false);
            }
        }
        catch (Exception e)
        {
            Log.Warning(e, "Автозапуск: не удалось {Action}", enabled ? "включить" : "выключить");
        }
    }
}
