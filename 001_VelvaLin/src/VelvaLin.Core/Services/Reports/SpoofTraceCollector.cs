/*
 * Gathers text markers of hardware-identity spoofing for the launch report. It runs three
 * independent checks: registered kernel driver services, running process names, and system-info
 * values compared with live CPUID. The matching rules live in SpoofTraces. Each check runs through
 * Add, so an exception in one does not stop the others. The combined markers are de-duplicated and
 * capped at SpoofTraces.MaxTraces.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics.X86;
using VelvaLin.Updater.Reports;
using Microsoft.Win32;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Ищет следы спуфера: драйверы, процессы, сгенерированные значения SMBIOS
/// и несовпадение CPUID с записанными характеристиками. Только чтение
/// реестра, списка процессов и инструкции CPUID, права администратора не нужны.
/// </summary>
public static class SpoofTraceCollector
{
    public static IReadOnlyList<string> Collect(LaunchReport.SystemInfo system)
    {
        var traces = new List<string>();
        Add(traces, DriverTraces);
        Add(traces, ProcessTraces);
        Add(traces, () => ValueTraces(system));
        // Distinct keeps first occurrences and Take runs after it. When over the cap, markers from
        // the later checks (values, then processes) are dropped first.
        return traces.Distinct().Take(SpoofTraces.MaxTraces).ToList();
    }

    // Единственный try на проверку: одна проверка не роняет весь сбор
    private static void Add(List<string> traces, Func<IEnumerable<string>> source)
    {
        try { traces.AddRange(source()); }
        catch (Exception ex) { Log.Debug(ex, "Следы спуфера: часть проверок недоступна"); }
    }

    /// <summary>
    /// Reads every service subkey whose Type is 1 or 2, the Windows kernel and file-system driver
    /// types. Each driver yields at most one marker: the first match among known, throwaway, or
    /// outside system folders. The "deleted" detail keeps a service visible even after its file is
    /// gone.
    /// </summary>
    private static IEnumerable<string> DriverTraces()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var tempFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        string[] systemFolders =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        };

        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
        if (services is null) yield break;

        foreach (var name in services.GetSubKeyNames())
        {
            string? imagePath;
            try
            {
                using var key = services.OpenSubKey(name);
                if (key?.GetValue("Type") is not (1 or 2)) continue; // только драйверы
                imagePath = ImagePath(key.GetValue("ImagePath") as string);
            }
            catch { continue; }
            if (imagePath is null) continue;

            var detail = File.Exists(imagePath) ? "present" : "deleted";
            if (SpoofTraces.IsKnownDriverFile(imagePath) || SpoofTraces.IsKnownDriverService(name))
            { yield return $"driver_known:{name}:{Path.GetFileName(imagePath)}:{detail}"; continue; }
            if (SpoofTraces.IsThrowawayDriver(name, imagePath, userProfile, tempFolder))
            { yield return $"driver_temp:{name}:{detail}"; continue; }
            if (SpoofTraces.IsDriverOutsideSystem(imagePath, systemFolders))
                yield return $"driver_outside:{name}:{Path.GetFileName(imagePath)}:{detail}";
        }
    }

    // \SystemRoot\…, \??\C:\…, кавычки, переменные окружения, голое имя файла
    private static string? ImagePath(string? raw)
    {
        // Worked cases: "\??\C:\x\d.sys" becomes "C:\x\d.sys".
        // "\SystemRoot\System32\drivers\a.sys" drops the 12-character prefix and is joined to the
        // Windows folder. A relative "system32\drivers\a.sys" is also joined to the Windows
        // folder.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var path = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"'));
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (path.StartsWith(@"\??\", StringComparison.Ordinal)) path = path[4..];
        else if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(windows, path[12..]);
        else if (!Path.IsPathRooted(path)) path = Path.Combine(windows, path);
        return path;
    }

    private static IEnumerable<string> ProcessTraces()
    {
        foreach (var process in Process.GetProcesses())
        {
            // Each Process is disposed after its name is read, including ones that do not match.
            using (process)
                if (SpoofTraces.IsKnownProcess(process.ProcessName)) yield return "process:" + process.ProcessName;
        }
    }

    private static IEnumerable<string> ValueTraces(LaunchReport.SystemInfo s)
    {
        foreach (var (field, value) in new[]
                 {
                     ("pc_manufacturer", s.PcManufacturer),
                     ("board_manufacturer", s.BoardManufacturer),
                     ("bios_vendor", s.BiosVendor)
                 })
            if (SpoofTraces.LooksGenerated(value)) yield return $"generated:{field}={value}";

        if (SpoofTraces.IsUnknownCpuVendor(s.CpuManufacturer))
            yield return "cpu_vendor:" + s.CpuManufacturer;

        // Runs only on x86. The record's CpuId is compared with live leaf-1 EAX and EDX, and the
        // marker shows the stored value, then EDX and EAX as 16 hex digits.
        if (X86Base.IsSupported)
        {
            var (eax, _, _, edx) = X86Base.CpuId(1, 0);
            if (SpoofTraces.CpuIdMismatch(s.CpuId, (uint)eax, (uint)edx))
                yield return $"cpuid_mismatch:{s.CpuId}/{(uint)edx:X8}{(uint)eax:X8}";

            var (_, ebx, ecx, edx0) = X86Base.CpuId(0, 0);
            // Leaf 0 returns the 12 vendor characters in EBX, EDX, ECX order. An empty
            // CpuManufacturer is never compared, and comparison is ordinal after trimming.
            var raw = System.Text.Encoding.ASCII.GetString(BitConverter.GetBytes(ebx).Concat(BitConverter.GetBytes(edx0)).Concat(BitConverter.GetBytes(ecx)).ToArray());
            if (s.CpuManufacturer is { Length: > 0 } v && !string.Equals(v.Trim(), raw.Trim(), StringComparison.Ordinal))
                yield return "cpuid_vendor_mismatch:" + v + "/" + raw;
        }
    }
}
