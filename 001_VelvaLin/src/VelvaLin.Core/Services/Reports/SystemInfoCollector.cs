using VelvaLin.Updater.Reports;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Производители компьютера, платы, BIOS и процессора из WMI — для отчёта о запуске и поиска
/// следов спуфера. Каждое чтение, которое не удалось, даёт <see langword="null"/>.
/// </summary>
public static class SystemInfoCollector
{
    public static LaunchReport.SystemInfo Collect() => new()
    {
        PcManufacturer = Wmi.First("Win32_ComputerSystem", "Manufacturer"),
        BoardManufacturer = Wmi.First("Win32_BaseBoard", "Manufacturer"),
        BiosVendor = Wmi.First("Win32_BIOS", "Manufacturer"),
        // Win32_Processor.Manufacturer — строка CPUID (GenuineIntel, AuthenticAMD…),
        // ProcessorId — EDX:EAX листа 1 шестнадцатеричными цифрами.
        CpuManufacturer = Wmi.First("Win32_Processor", "Manufacturer"),
        CpuId = Wmi.First("Win32_Processor", "ProcessorId"),
    };
}
