using System.Text;
using System.Text.Json;
using VelvaLin.Core.Services.Reports;
using VelvaLin.Updater.Install;
using VelvaLin.Updater.Options;
using Serilog;

namespace VelvaLin.Core.Services.Content;

/// <summary>
/// Контент лаунчера (лента и серверы) с сервера из api.json: <c>GET {endpoint}/api/launcher/content</c>,
/// адреса пробуются по порядку. Последний удачный ответ хранится рядом с настройками
/// (<c>content.json</c>) и отдаётся, когда ни один адрес не ответил.
/// </summary>
public sealed class LauncherContentClient
{
    private const string ContentPath = "api/launcher/content";

    private readonly IReadOnlyList<string> _endpoints;
    private readonly HttpClient _http;
    private readonly string _cachePath;

    internal LauncherContentClient(IReadOnlyList<string> endpoints, HttpClient http, string cachePath)
    {
        _endpoints = endpoints;
        _http = http;
        _cachePath = cachePath;
    }

    /// <summary>Клиент для адресов из api.json (тот же файл, что у отчётов).</summary>
    public static LauncherContentClient FromApiJson() => new(
        ReportsOptions.Load().Endpoints,
        new HttpClient(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) })
        {
            Timeout = TimeSpan.FromSeconds(10),
        },
        Path.Combine(UpdaterPaths.Default().AppDataDirectory, "content.json"));

    /// <summary>Есть ли адрес, у которого спрашивать контент.</summary>
    public bool IsConfigured => _endpoints.Count > 0;

    /// <summary>
    /// Свежий контент, а если ни один адрес не ответил — сохранённый (или <see langword="null"/>).
    /// Бросает только <see cref="OperationCanceledException"/> при отмене <paramref name="ct"/>.
    /// </summary>
    public async Task<LauncherContent?> FetchAsync(CancellationToken ct)
    {
        foreach (var endpoint in _endpoints)
        {
            try
            {
                var uri = new Uri(new Uri(endpoint.TrimEnd('/') + "/"), ContentPath);
                using var response = await _http.GetAsync(uri, ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log.Warning("Контент: {Uri} ответил {Status}", uri, (int)response.StatusCode);
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync(ct);
                var content = JsonSerializer.Deserialize<LauncherContent>(json, LauncherContent.Json);
                if (content is null) continue;

                SaveCache(json);
                Log.Information("Контент получен с {Host}: новостей {Feed}, серверов {Servers}",
                    uri.Host, content.Feed.Count, content.Servers.Count);
                return content;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Warning("Контент: {Endpoint} недоступен ({Error})", endpoint, ex.Message);
            }
        }

        var cached = LoadCached();
        Log.Information(cached is null
            ? "Контент: сервер недоступен, сохранённого нет"
            : "Контент: сервер недоступен — показываю сохранённый");
        return cached;
    }

    /// <summary>Сохранённый контент последнего удачного ответа; <see langword="null"/>, если его нет или он испорчен.</summary>
    public LauncherContent? LoadCached()
    {
        try
        {
            return File.Exists(_cachePath)
                ? JsonSerializer.Deserialize<LauncherContent>(File.ReadAllText(_cachePath), LauncherContent.Json)
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning("Контент: сохранённая копия не читается ({Error})", ex.Message);
            return null;
        }
    }

    private void SaveCache(string json)
    {
        try
        {
            new AtomicFileWriter().WriteAllBytes(_cachePath, Encoding.UTF8.GetBytes(json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning("Контент: не удалось сохранить копию ({Error})", ex.Message);
        }
    }
}
