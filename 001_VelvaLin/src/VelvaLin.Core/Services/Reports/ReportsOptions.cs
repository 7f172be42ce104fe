using System.IO;
using System.Text.Json;
using VelvaLin.Updater.Options;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Куда и чем подписывать отчёты о запуске. Читается из api.json рядом с лаунчером —
/// без файла или с незаполненным плейсхолдером отчёты просто не отправляются,
/// лаунчер при этом работает как прежде.
/// </summary>
public sealed class ReportsOptions
{
    public const string FileName = "api.json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
    };

    public List<string> Endpoints { get; set; } = new();
    public string SigningKey { get; set; } = string.Empty;
    public List<string> Pins { get; set; } = new();
    public sealed class ReportKeyOptions { public string Id { get; set; } = string.Empty; public string PublicKey { get; set; } = string.Empty; }
    public ReportKeyOptions? ReportKey { get; set; }

    public static ReportsOptions Load()
    {
        try
        {
            var overridePath = BundledConfig.OverridePath(FileName);
            // When an override path exists, that file is read instead of the embedded copy. The
            // two are never merged.
            string? json = overridePath is not null ? File.ReadAllText(overridePath) : BundledConfig.ReadEmbedded(FileName);
            // No config gives default options with no endpoints, so IsConfigured returns false and
            // reports stay off.
            if (json is null) return new();
            // Deserialize returns null for the JSON literal null; defaults are used then.
            var options = JsonSerializer.Deserialize<ReportsOptions>(json, JsonOptions) ?? new();
            // Эндпоинты из файла/оверрайда проходят ту же https-проверку, что и
            // адрес обновлений: отчёт уходит POST'ом с подписью и заголовками,
            // простой текст по ним слать нельзя. Небезопасные адреса выбрасываются.
            var endpoints = options.Endpoints
                .Where(e => Uri.TryCreate(e, UriKind.Absolute, out var uri) && UpdaterOptions.IsSecure(uri))
                .ToList();
            // Only the number of dropped addresses is logged, not the addresses themselves.
            if (endpoints.Count != options.Endpoints.Count)
                Log.Warning("api.json: адреса без https пропущены ({Count})",
                    options.Endpoints.Count - endpoints.Count);
            options.Endpoints = endpoints;
            return options;
        }
        catch (Exception ex)
        {
            // Any read or parse error yields empty options, which turns reports off without
            // stopping the launcher.
            Log.Warning(ex, "api.json: не удалось прочитать — отчёты выключены");
            return new();
        }
    }
}
