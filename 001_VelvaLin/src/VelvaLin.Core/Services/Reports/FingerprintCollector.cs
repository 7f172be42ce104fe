/*
 * Gathers machine, network and environment details for a launch report, and passes each
 * identifying value through FingerprintHash.Of before it is stored. Reads that can fail go through
 * Safe or the Wmi helper, so an unreadable field becomes null or an empty list instead of an
 * exception.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using VelvaLin.Updater.Reports;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Отпечаток машины для отчёта о запуске. Сырые серийные номера и идентификаторы наружу не уходят —
/// только их хэши <see cref="FingerprintHash"/>. Не бросает: недоступное поле — <see langword="null"/>.
/// </summary>
public static class FingerprintCollector
{
    public static (LaunchReport.MachineInfo Machine, LaunchReport.NetworkInfo Network, LaunchReport.EnvironmentInfo Environment) Collect()
        => (Machine(), Network(), EnvironmentInfo());

    private static LaunchReport.MachineInfo Machine()
    {
        // Turns the root of the system directory, such as "C:\", into "C:", the form that
        // Win32_LogicalDisk uses in DeviceID. An empty result skips the volume query entirely.
        var systemDrive = Safe(() => Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\', '/'));
        // The board's manufacturer, product and serial are hashed together into one value. Disk
        // serials are hashed one by one, with null hashes dropped and duplicates collapsed, so two
        // drives that report the same serial are counted once.
        return new LaunchReport.MachineInfo
        {
            Board = FingerprintHash.Of(
                Wmi.First("Win32_BaseBoard", "Manufacturer"),
                Wmi.First("Win32_BaseBoard", "Product"),
                Wmi.First("Win32_BaseBoard", "SerialNumber")),
            BiosSerial = FingerprintHash.Of(Wmi.First("Win32_BIOS", "SerialNumber")),
            SystemUuid = FingerprintHash.Of(Wmi.First("Win32_ComputerSystemProduct", "UUID")),
            CpuId = FingerprintHash.Of(Wmi.First("Win32_Processor", "ProcessorId")),
            MachineGuid = FingerprintHash.Of(HwidService.HwidService.GetMachineGuid()),
            SystemVolume = string.IsNullOrEmpty(systemDrive)
                ? null
                : FingerprintHash.Of(Wmi.All("Win32_LogicalDisk", "VolumeSerialNumber", $"DeviceID='{systemDrive}'").FirstOrDefault()),
            Disks = Wmi.All("Win32_DiskDrive", "SerialNumber")
                .Select(s => FingerprintHash.Of(s))
                .OfType<string>()
                .Distinct()
                .ToList(),
        };
    }

    private static LaunchReport.NetworkInfo Network()
    {
        // Only interfaces that are up and are neither loopback nor tunnel are counted, so the list
        // changes as adapters go up or down.
        var macs = Safe(() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => FingerprintHash.Of(n.GetPhysicalAddress().ToString()))
            .OfType<string>()
            .Distinct()
            .ToList());
        // If enumerating the interfaces throws, Safe yields null and the report gets an empty list
        // instead.
        return new LaunchReport.NetworkInfo { Macs = macs ?? [] };
    }

    private static LaunchReport.EnvironmentInfo EnvironmentInfo() => new()
    {
        Os = Safe(() => RuntimeInformation.OSDescription),
        OsArchitecture = Safe(() => RuntimeInformation.OSArchitecture.ToString()),
        Is64BitProcess = Environment.Is64BitProcess,
        ProcessorCount = Environment.ProcessorCount,
        Culture = Safe(() => CultureInfo.CurrentCulture.Name),
        UiCulture = Safe(() => CultureInfo.CurrentUICulture.Name),
        TimeZone = Safe(() => TimeZoneInfo.Local.Id),
        MachineName = FingerprintHash.Of(Safe(() => Environment.MachineName)),
        UserName = FingerprintHash.Of(Safe(() => Environment.UserName)),
    };

    /// <summary>
    /// Wraps a single read. Any exception is logged at debug level and becomes default(T), which is
    /// null for the reference and nullable types used here.
    /// </summary>
    private static T? Safe<T>(Func<T?> read)
    {
        try { return read(); }
        catch (Exception ex)
        {
            Log.Debug("Отпечаток: поле не прочитано ({Error})", ex.Message);
            return default;
        }
    }
}
