/*
 * Collects hardware and network identifiers on Windows through WMI, the registry and
 * NetworkInterface, and packs them into an HwidFingerprint. CollectAsync runs the blocking Collect
 * on the thread pool. Collect calls each helper in turn, hashes two groups of hardware values into
 * Strict and Loose, and adds the adapter MAC, gateway MAC, Wi-Fi adapter ID and MachineGuid. Each
 * helper catches its own failures and yields an empty string (null for Wi-Fi), so an unavailable
 * source changes the fingerprint instead of aborting collection.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Serilog;

namespace VelvaLin.Core.Services.HwidService;

public sealed class HwidService : IHwidService
{
    /// <summary>
    /// WMI queries and registry reads block, so Collect runs on a thread-pool thread rather than
    /// the caller's.
    /// </summary>
    public Task<HwidFingerprint> CollectAsync() =>
        Task.Run(Collect);

    // ── Сбор ─────────────────────────────────────────────────────────────

    private static HwidFingerprint Collect()
    {
        // --- Аппаратные ID ---
        var cpuId      = GetWmi("Win32_Processor",     "ProcessorId");
        var boardSerial= GetWmi("Win32_BaseBoard",     "SerialNumber");
        var boardVendor= GetWmi("Win32_BaseBoard",     "Manufacturer");
        var diskId     = GetWmi("Win32_DiskDrive",     "SerialNumber");
        var ramTotal   = GetRamTotal();
        var gpu        = GetWmi("Win32_VideoController","Name");
        var machineGuid= GetMachineGuid();

        // Empty values from failed queries still take part: Hash("A", "", "C") hashes "A||C", so a
        // missing serial yields a different but stable hash.
        var strict = Hash(cpuId, boardSerial, diskId);
        var loose  = Hash(cpuId, boardVendor, ramTotal, gpu);

        // --- Сетевые ID ---
        var (mac, gatewayMac) = GetMacAddresses();
        var wifiSsid          = GetWifiSsid();

        // Only the first 8 hex characters of each hash are logged. Hash always returns 64
        // characters, so the range cannot overflow.
        Log.Debug("HWID collected. strict={Strict} loose={Loose} mac={Mac}",
            strict[..8], loose[..8], mac);

        return new HwidFingerprint(strict, loose, mac, gatewayMac, wifiSsid, machineGuid);
    }

    // ── Аппаратные хелперы ───────────────────────────────────────────────

    private static string GetWmi(string wmiClass, string property)
    {
        // Only the first instance with a non-empty trimmed value is used. On machines with several
        // disks or GPUs, later instances are ignored.
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}");
            using var col = searcher.Get();
            foreach (ManagementObject obj in col)
            {
                var val = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WMI query failed: {Class}.{Property}", wmiClass, property);
        }
        // Reached both when no instance has a value and when the query throws, so callers cannot
        // tell the two apart.
        return string.Empty;
    }

    private static string GetRamTotal()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Capacity FROM Win32_PhysicalMemory");
            using var col = searcher.Get();
            long total = 0;
            // Capacity is summed in whole MiB per module. For example, two 8 GiB modules give
            // 8589934592 / 1048576 = 8192 each, so the result is "16384". With no modules the
            // result is "0", while a failed query returns "".
            foreach (ManagementObject obj in col)
                if (obj["Capacity"] is ulong cap) total += (long)(cap / (1024 * 1024));
            return total.ToString();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "WMI query failed: Win32_PhysicalMemory.Capacity");
            return string.Empty;
        }
    }

    // ── Сетевые хелперы ──────────────────────────────────────────────────

    private static (string Mac, string GatewayMac) GetMacAddresses()
    {
        var mac        = string.Empty;
        var gatewayMac = string.Empty;

        // MAC: первый активный физический адаптер
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback
                                             or NetworkInterfaceType.Tunnel)
                    continue;
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                var raw = nic.GetPhysicalAddress().ToString();
                // PhysicalAddress.ToString gives uppercase hex without separators. Addresses that
                // are shorter than 12 characters or all zeros are skipped as unusable.
                if (raw.Length < 12 || raw == "000000000000") continue;

                mac = raw;
                break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось получить MAC адаптера");
        }

        // Gateway MAC через ARP таблицу
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT NextHop FROM Win32_IP4RouteTable WHERE Destination='0.0.0.0'");
            using var col = searcher.Get();
            foreach (ManagementObject route in col)
            {
                var gatewayIp = route["NextHop"]?.ToString();
                if (string.IsNullOrEmpty(gatewayIp)) continue;

                // Only the first default route with a non-empty NextHop is tried. If its neighbor
                // lookup yields nothing, gatewayMac stays empty and later routes are not
                // consulted.
                gatewayMac = ResolveGatewayMac(gatewayIp);
                break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось определить Gateway MAC");
        }

        return (mac, gatewayMac);
    }

    private static string ResolveGatewayMac(string gatewayIp)
    {
        try
        {
            // MSFT_NetNeighbor lives in the root\StandardCimv2 namespace, not the default
            // root\cimv2 used by the other queries.
            using var searcher = new ManagementObjectSearcher(
                @"root\StandardCimv2",
                $"SELECT LinkLayerAddress FROM MSFT_NetNeighbor WHERE IPAddress='{EscapeWql(gatewayIp)}'");
            using var col = searcher.Get();
            foreach (ManagementObject obj in col)
            {
                // Separators are stripped and the result is uppercased, so "aa-bb-cc-dd-ee-ff"
                // becomes "AABBCCDDEEFF". This matches the format of the adapter MAC above.
                var raw = obj["LinkLayerAddress"]?.ToString()?.Replace("-", "").Replace(":", "");
                if (!string.IsNullOrEmpty(raw)) return raw.ToUpperInvariant();
            }
        }
        catch { /* не критично */ }

        return string.Empty;
    }

    private static string? GetWifiSsid()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only an 802.11 adapter whose status is Up counts. The first such adapter found
                // ends the loop.
                if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                using var wmi = new ManagementObjectSearcher(
                    $"SELECT Description FROM Win32_NetworkAdapterConfiguration WHERE MACAddress='{EscapeWql(FormatMacForWmi(nic.GetPhysicalAddress().ToString()))}'");
                using var res = wmi.Get();
                // Вместо SSID возвращается идентификатор активного Wi-Fi адаптера
                return nic.Id;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось определить Wi-Fi SSID");
        }

        return null;
    }

    /// <summary>
    /// Converts a 12-character address into the colon form that WMI stores, e.g. "001A2B3C4D5E"
    /// becomes "00:1A:2B:3C:4D:5E". Any other length is passed through unchanged.
    /// </summary>
    private static string FormatMacForWmi(string raw) =>
        raw.Length == 12
            ? string.Join(":", Enumerable.Range(0, 6)
                .Select(i => raw.Substring(i * 2, 2)))
            : raw;

    /// <summary>
    /// Backslashes are doubled first, and quotes are escaped afterwards, so a quote's added
    /// backslash is not doubled again. For example, a'b becomes a\'b.
    /// </summary>
    private static string EscapeWql(string value) =>
        value.Replace("\\", "\\\\").Replace("'", "\\'");

    /// <summary>
    /// Returns "" when the key or value is absent or the read throws.
    /// </summary>
    internal static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось прочесть MachineGuid из реестра");
            return string.Empty;
        }
    }

    /// <summary>
    /// Joins parts with "|" and returns the SHA-256 digest as 64 lowercase hex characters.
    /// </summary>
    private static string Hash(params string[] parts)
    {
        var combined = string.Join("|", parts);
        var bytes    = SHA256.HashData(Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
