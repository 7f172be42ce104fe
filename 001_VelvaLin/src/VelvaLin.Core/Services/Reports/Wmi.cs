using System.Management;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>Чтение WMI для отчётов: любой сбой (в том числе не Windows) — <see langword="null"/>.</summary>
internal static class Wmi
{
    /// <summary>Первое непустое значение свойства.</summary>
    public static string? First(string wmiClass, string property) => All(wmiClass, property).FirstOrDefault();

    /// <summary>Все непустые значения свойства; пустой список, если WMI недоступен.</summary>
    public static IReadOnlyList<string> All(string wmiClass, string property, string? where = null)
    {
        var values = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                $"SELECT {property} FROM {wmiClass}" + (where is null ? "" : " WHERE " + where));
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value)) values.Add(value);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Debug("WMI {Class}.{Property} недоступен ({Error})", wmiClass, property, ex.Message);
        }
        return values;
    }
}
