/*
 * Downloads the x86 Visual C++ package over https into a per-user redist folder, checks its
 * signature, launches it elevated and turns the installer's exit code into a VcRedistResult.
 * InstallAsync drives the stages and reports each one through progress. DownloadAsync streams the
 * file with a size cap and a per-read idle timeout, and IsRegistered picks the repair mode from
 * the registry. Every path out of InstallAsync, cancellation included, deletes the downloaded file
 * in its finally block.
 */
using System.Diagnostics;
using System.IO;

using VelvaLin.Updater.Install;

using Microsoft.Win32;

using Serilog;

namespace VelvaLin.Game.Services;

/// <summary>
/// Установка пакета Visual C++ x86.
/// </summary>
/// <remarks>
/// Цепочка фиксированная: скачивание → проверка подписи Microsoft → запуск
/// с подтверждением UAC → ожидание установщика → разбор кода возврата.
/// Итог возвращается как <see cref="VcRedistResult"/>.
/// </remarks>
public sealed class VcRedistInstaller
{
    /// <summary>Максимум 100 МБ.</summary>
    private const long MaxSize = 100L * 1024 * 1024;

    /// <summary>
    /// Native error code that the catch in InstallAsync treats as the player declining the
    /// elevation prompt, reported as Cancelled rather than Failed.
    /// </summary>
    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Пауза без данных при скачивании (15 с).
    /// </summary>
    /// <remarks>
    /// Это не общий таймаут загрузки: срок ограничивает только паузу <em>между</em>
    /// получением блоков — <see cref="System.IO.Stream.ReadAsync"/>, и ожидание заголовков.
    /// </remarks>
    private static readonly TimeSpan ReadIdleTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// One client per installer instance. Its handler limits only the connect step, to 10 s; the
    /// waits for headers and for body blocks are bounded by ReadIdleTimeout instead.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Каталог, куда скачивается установщик.</summary>
    private static string RedistDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelvaLin", "redist");

    public VcRedistInstaller()
    {
        _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
        })
        {
            // Общего срока нет — тело держит пауза в чтении.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
    }

    /// <summary>
    /// Скачивает пакет, проверяет и ставит. Бросает только при отмене — всё
    /// остальное возвращает как результат.
    /// </summary>
    public async Task<VcRedistResult> InstallAsync(
        string url,
        IProgress<(VcRedistStage Stage, int? Percent)> progress,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(RedistDirectory);
        // The name is fixed, so a new download overwrites any file left over from an earlier run
        // (DownloadAsync opens it with FileMode.Create).
        var path = Path.Combine(RedistDirectory, "vc_redist.x86.exe");

        try
        {
            // ── 1. Скачивание ──
            long bytes;
            try
            {
                progress.Report((VcRedistStage.Downloading, null));
                bytes = await DownloadAsync(new Uri(url), path, progress, ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Warning(ex, "Visual C++: не удалось скачать {Url}", url);
                return new VcRedistResult(VcRedistOutcome.Failed, "download", null, null, 0, false);
            }

            // The file is opened with FileShare.Read and held until the try block ends, so no
            // other writer can replace it between the signature check and the launch. The handle
            // is closed before finally deletes the file.
            using var installer = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var version = FileVersionInfo.GetVersionInfo(path).ProductVersion;

            // ── 2. Проверка подписи ──
            // Проверяем до запуска, иначе игрок видел бы запрос прав на подложенный exe.
            if (!VcRedist.IsTrustedInstaller(path))
            {
                Log.Warning("Visual C++: у скачанного {Path} нет подлинной подписи Microsoft — не запускаю", path);
                return new VcRedistResult(VcRedistOutcome.Failed, "signature", null, null, bytes, false);
            }

            // An already registered runtime switches the installer arguments to repair mode, and
            // the flag is also recorded in every later result.
            var repair = IsRegistered();
            var args = VcRedist.Arguments(repair);
            Log.Information("Visual C++: запускаю установщик {Args} (версия {Version})", args, version);

            // ── 3. Запуск с подтверждением UAC ──
            // Подтверждение может ждать сколько угодно — показываем заранее.
            progress.Report((VcRedistStage.Confirming, null));

            Process? process;
            try
            {
                // Starting with the runas verb can block until the UAC prompt is answered, so it
                // runs on a pool thread instead of the caller's thread.
                process = await Task.Run(() => Process.Start(new ProcessStartInfo(path, args)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                }));
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
            {
                // Отказ в UAC — обычный исход, а не сбой установщика.
                Log.Information("Visual C++: игрок отказался от запроса прав администратора");
                return new VcRedistResult(VcRedistOutcome.Cancelled, "consent", null, version, bytes, repair);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Log.Warning(ex, "Visual C++: установщик не запустился");
                return new VcRedistResult(VcRedistOutcome.Failed, "start", ex.NativeErrorCode, version, bytes, repair);
            }

            // When Process.Start returns null, nothing can be awaited, so it is reported as a
            // start failure with no exit code.
            if (process is null)
                return new VcRedistResult(VcRedistOutcome.Failed, "start", null, version, bytes, repair);

            // ── 4. Ожидание ──
            using (process)
            {
                progress.Report((VcRedistStage.Installing, null));
                // Cancelling here throws out of InstallAsync, as its contract allows, and the
                // finally block still attempts the delete.
                await process.WaitForExitAsync(ct);

                var outcome = VcRedist.OutcomeFor(process.ExitCode);
                Log.Information("Visual C++: установщик завершился с кодом {Code} → {Outcome}",
                    process.ExitCode, outcome);

                return new VcRedistResult(outcome, "installer", process.ExitCode, version, bytes, repair);
            }
        }
        finally
        {
            // Пакет после установки не нужен — не оставляем его на диске.
            TryDelete(path);
        }
    }

    /// <summary>Признак установленного пакета (VC++ 2015-2022 x86).</summary>
    private static bool IsRegistered()
    {
        try
        {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\X86");
            // Only the integer value 1 counts as installed. A missing key, a missing value or any
            // other value means not installed.
            return key?.GetValue("Installed") is 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    private async Task<long> DownloadAsync(
        Uri uri,
        string path,
        IProgress<(VcRedistStage, int?)> progress,
        CancellationToken ct)
    {
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException($"только https: {uri}");

        // This linked token only limits the wait for response headers to ReadIdleTimeout. It is
        // not reused for the body.
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headers.CancelAfter(ReadIdleTimeout);
        using var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, headers.Token);
        resp.EnsureSuccessStatusCode();
        Log.Information("Visual C++: качаю {Uri}", resp.RequestMessage?.RequestUri ?? uri);

        var total = resp.Content.Headers.ContentLength;
        // Rejects early when the server declares more than 100 MB. A missing Content-Length leaves
        // total null and makes this comparison false, so the running count checked inside the loop
        // still enforces the cap.
        if (total > MaxSize)
            throw new InvalidDataException($"слишком большой файл: {total} байт");

        await using var net = await resp.Content.ReadAsStreamAsync(ct);
        await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);

        var buffer = new byte[65536];
        var done = 0L;
        var lastPercent = -1;

        while (true)
        {
            int n;
            // A fresh linked token for each read restarts the 15 s idle timer on every block. A
            // slow but steady download therefore never times out.
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                idle.CancelAfter(ReadIdleTimeout);
                try
                {
                    n = await net.ReadAsync(buffer, idle.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Сработал только таймер простоя — отмена вызывающего проходит как есть.
                    throw new TimeoutException($"нет данных от {uri.Host} дольше {ReadIdleTimeout.TotalSeconds:0} с");
                }
            }

            if (n == 0) break;

            done += n;
            if (done > MaxSize) throw new InvalidDataException("файл больше допустимого размера");

            await file.WriteAsync(buffer.AsMemory(0, n), ct);

            // Percent is reported only when the length is known and positive, and only when the
            // value changes. Example: total 40,000,000 and done 10,000,000 give 25. If more bytes
            // arrive than were declared, Math.Min caps the value at 100.
            if (total is { } t && t > 0)
            {
                var p = (int)Math.Min(100, 100 * done / t);
                if (p != lastPercent)
                {
                    lastPercent = p;
                    progress.Report((VcRedistStage.Downloading, p));
                }
            }
        }

        // InstallAsync reports this count as the downloaded bytes in every later result.
        return done;
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A failed delete is only logged at debug level, so cleanup never replaces the result
            // or exception already leaving InstallAsync.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Visual C++: не удалось удалить {Path}", path);
        }
    }
}
