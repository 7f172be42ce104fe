using System.Text.Json;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// Launch report sent (signed) to <c>api/launcher/report</c>: who launched, from which download,
/// and the hashed fingerprint of the machine. Raw hardware serials never appear here — only
/// <see cref="FingerprintHash"/> values; <see cref="SystemInfo"/> holds vendor names and the CPUID
/// signature the spoofer checks compare.
/// </summary>
/// <remarks>
/// Inside this type the properties <see cref="System"/> and <see cref="Environment"/> hide the
/// namespace and class of the same names: qualified framework names need <c>global::</c>.
/// </remarks>
public sealed record LaunchReport
{
    public required string ReportId { get; init; }

    public required string Event { get; init; }

    public required string InstallId { get; init; }

    public required string LauncherVersion { get; init; }

    public string? GameServer { get; init; }

    /// <summary>Download id taken from the exe name on the first run (<see cref="DownloadSource"/>).</summary>
    public string? DownloadId { get; init; }

    public MachineInfo? Machine { get; init; }

    public NetworkInfo? Network { get; init; }

    public EnvironmentInfo? Environment { get; init; }

    public SystemInfo? System { get; init; }

    /// <summary>Request body, snake_case.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, LauncherEvent.Json);

    /// <summary>Hashed hardware identifiers (each a <see cref="FingerprintHash"/> or null when unknown).</summary>
    public sealed record MachineInfo
    {
        /// <summary>Board manufacturer + product + serial.</summary>
        public string? Board { get; init; }

        public string? BiosSerial { get; init; }

        /// <summary>SMBIOS system UUID.</summary>
        public string? SystemUuid { get; init; }

        public string? CpuId { get; init; }

        /// <summary>Windows installation id (registry MachineGuid).</summary>
        public string? MachineGuid { get; init; }

        /// <summary>Serial number of the system volume.</summary>
        public string? SystemVolume { get; init; }

        public IReadOnlyList<string> Disks { get; init; } = [];
    }

    /// <summary>Hashed network identifiers.</summary>
    public sealed record NetworkInfo
    {
        /// <summary>MAC addresses of the physical adapters that are up.</summary>
        public IReadOnlyList<string> Macs { get; init; } = [];
    }

    /// <summary>Operating system and user environment; names that identify a person are hashed.</summary>
    public sealed record EnvironmentInfo
    {
        public string? Os { get; init; }

        public string? OsArchitecture { get; init; }

        public bool Is64BitProcess { get; init; }

        public int ProcessorCount { get; init; }

        public string? Culture { get; init; }

        public string? UiCulture { get; init; }

        public string? TimeZone { get; init; }

        public string? MachineName { get; init; }

        public string? UserName { get; init; }
    }

    /// <summary>
    /// Vendor strings of the PC as WMI reports them, used to spot spoofers (<see cref="SpoofTraces"/>).
    /// </summary>
    public sealed record SystemInfo
    {
        public string? PcManufacturer { get; init; }

        public string? BoardManufacturer { get; init; }

        public string? BiosVendor { get; init; }

        /// <summary>CPU vendor in CPUID form, e.g. <c>GenuineIntel</c>.</summary>
        public string? CpuManufacturer { get; init; }

        /// <summary>WMI ProcessorId: EDX:EAX of CPUID leaf 1 as 16 hex digits.</summary>
        public string? CpuId { get; init; }

        /// <summary>Footprints found by the spoofer checks (at most <see cref="Reports.SpoofTraces.MaxTraces"/>).</summary>
        public IReadOnlyList<string>? SpoofTraces { get; init; }
    }
}
