namespace VelvaLin.Core.Services.HwidService;

public sealed record HwidFingerprint(
    string Strict,       // CpuId + BoardSerial + DiskSerial
    string Loose,        // CpuId + BoardVendor + RamTotal + GpuName
    string Mac,          // MAC адаптера
    string GatewayMac,   // MAC шлюза (таблица соседей)
    string? WifiSsid,    // ID активного Wi-Fi адаптера, null если его нет
    string MachineGuid   // Из HKLM\SOFTWARE\Microsoft\Cryptography
);
