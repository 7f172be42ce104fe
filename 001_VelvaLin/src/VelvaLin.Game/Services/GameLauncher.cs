/*
 * Starts the game client executable from the configured client folder and checks whether any
 * process is running from that folder. LaunchAsync first collects a hardware id and asks the
 * server for one-time credentials, and only then starts the executable with them.
 * LaunchClientAsync starts it with the language argument alone. IsClientRunning lists processes
 * and compares each image path with the folder, using a native query on Windows.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using VelvaLin.Auth.Models;
using VelvaLin.Core.Services.ApiClient;
using VelvaLin.Core.Services.ConfigStore;
using VelvaLin.Core.Services.HwidService;
using VelvaLin.Game.Models;
using VelvaLin.Updater.Install;
using VelvaLin.Updater.Internal;
using Serilog;

namespace VelvaLin.Game.Services;

/// <summary>
/// Запуск клиента Lineage 2: <c>system/l2.exe</c> в папке <see cref="Settings.GameClientPath"/>,
/// рабочая папка — <c>system</c>. С игровым аккаунтом сначала запрашивает у сервера одноразовые
/// учётные данные (<c>POST /api/game/login-token</c>) и передаёт их клиенту в командной строке:
/// <c>account=… password=… ip=… port=…</c>. Язык игры (<see cref="Settings.EffectiveGameLanguage"/>) идёт
/// в той же форме: <c>lang=en</c> / <c>lang=ru</c>.
/// </summary>
public sealed class GameLauncher : IGameLauncher
{
    /// <summary>Исполняемый файл клиента (в папке <see cref="ClientFolder.SystemFolderName"/>).</summary>
    private const string ClientExe = "l2.exe";

    private const string LoginTokenPath = "/api/game/login-token";

    private readonly IApiClient _api;
    private readonly ConfigStore _config;
    private readonly IHwidService _hwid;

    public GameLauncher(IApiClient api, ConfigStore config, IHwidService? hwid = null)
    {
        _api = api;
        _config = config;
        // When no IHwidService is supplied, a default HwidService is created here.
        _hwid = hwid ?? new HwidService();
    }

    public async Task LaunchAsync(string gameAccount, CancellationToken ct = default)
    {
        // The path is resolved before any network call, so a missing folder or executable fails
        // without requesting a login token.
        var exe = ClientExePath(_config.Settings.GameClientPath);
        var hwid = await _hwid.CollectAsync();
        // PostAsync throws ApiException on a non-success reply, and in that case the client is
        // never started.
        var token = await _api.PostAsync<LoginTokenRequest, LoginTokenResponse>(LoginTokenPath, new LoginTokenRequest
        {
            GameAccount = gameAccount,
            Hwid = HwidPayload.From(hwid),
        }, ct);

        // Each key=value pair is added as its own ArgumentList entry, so a value containing spaces
        // is still passed as one argument.
        Start(exe,
        [
            "account=" + token.GameLogin,
            "password=" + token.GamePass,
            "ip=" + token.LoginServerHost,
            "port=" + token.Port,
            "lang=" + _config.Settings.EffectiveGameLanguage(),
        ]);
        Log.Information("Клиент запущен с аккаунтом {Account} (сервер входа {Host}:{Port})",
            gameAccount, token.LoginServerHost, token.Port);
    }

    /// <remarks>
    /// В ядре нет окон: поведение после запуска (<see cref="Settings.AfterLaunchBehavior"/>) применяет оболочка,
    /// которая и вызывает запуск с <c>applyAfterLaunchBehavior: false</c>.
    /// </remarks>
    public Task LaunchClientAsync(CancellationToken ct = default, bool applyAfterLaunchBehavior = true)
    {
        // The token is checked only here. It is not observed once the process start begins.
        ct.ThrowIfCancellationRequested();
        Start(ClientExePath(_config.Settings.GameClientPath), ["lang=" + _config.Settings.EffectiveGameLanguage()]);
        Log.Information("Клиент запущен");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null folder setting becomes an empty string, which the overload treats as not running.
    /// </summary>
    public bool IsClientRunning() => IsClientRunning(_config.Settings.GameClientPath ?? string.Empty);

    public bool IsClientRunning(string clientDirectory)
    {
        string root;
        try
        {
            if (string.IsNullOrWhiteSpace(clientDirectory)) return false;
            // The separator is appended so the prefix test matches whole folder names: for the
            // folder "Games\L2", a process in "Games\L2Test" does not match. A malformed path
            // counts as not running.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDirectory)) + Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        Process[] processes;
        try { processes = Process.GetProcesses(); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось получить список процессов");
            return false;
        }

        var found = false;
        foreach (var process in processes)
        {
            // Every Process is disposed, even after a match. Once found is true, the remaining
            // entries are only disposed and not inspected.
            using (process)
            {
                // Сам лаунчер может лежать в папке клиента — он не игра.
                if (found || process.Id == Environment.ProcessId) continue;
                var image = ImagePath(process);
                // Any process whose image lies anywhere under the folder counts, not only l2.exe.
                // The comparison follows ClientPaths.PathComparison.
                found = image is not null && image.StartsWith(root, ClientPaths.PathComparison);
            }
        }
        return found;
    }

    private static string ClientExePath(string? clientDirectory)
    {
        if (string.IsNullOrWhiteSpace(clientDirectory))
            throw new InvalidOperationException("Папка клиента игры не выбрана.");
        // Combines the folder, ClientFolder.SystemFolderName and l2.exe. The directory of the
        // result later becomes the working directory in Start.
        var exe = Path.Combine(clientDirectory, ClientFolder.SystemFolderName, ClientExe);
        if (!File.Exists(exe))
            throw new FileNotFoundException($"Клиент игры не найден: {exe}", exe);
        return exe;
    }

    private static void Start(string exe, IReadOnlyList<string> arguments)
    {
        var info = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);

        // Disposing the Process object releases only the local handle; the started game keeps
        // running.
        using var process = Process.Start(info)
            ?? throw new InvalidOperationException($"Клиент игры не запустился: {exe}");
    }

    // Путь образа процесса; null — процесс недоступен (чужой, системный, уже завершился).
    private static string? ImagePath(Process process)
    {
        try
        {
            // On Windows the image name is read through OpenProcess with limited query rights;
            // elsewhere MainModule is used. Any exception means the process is treated as unknown
            // and skipped.
            return OperatingSystem.IsWindows() ? QueryImageName(process.Id) : process.MainModule?.FileName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? QueryImageName(int processId)
    {
        const uint queryLimitedInformation = 0x1000;
        var handle = OpenProcess(queryLimitedInformation, false, (uint)processId);
        if (handle == IntPtr.Zero) return null;
        try
        {
            // The size goes in as the buffer capacity of 1024 characters and comes back as the
            // number of characters written, which is used to cut the string. A false return, for
            // example for a longer path, gives null.
            var buffer = new StringBuilder(1024);
            var size = (uint)buffer.Capacity;
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : null;
        }
        finally
        {
            // The handle is closed on every path once OpenProcess has succeeded.
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
