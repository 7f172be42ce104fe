using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelvaLin.Shell.Localization;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Картинки новостей, загруженные с сайта.
/// Кэшируются на диск в %localappdata% под хэшем URL; каждый сбой — Debug-лог,
/// кэш всегда можно удалить руками.
/// </summary>
public static class RemoteImages
{
    // Жёсткий предел размера: первая проверка — по Content-Length до начала
    // скачивания, вторая — по фактически прочитанным байтам.
    private const long MaxBytes = 8L * 1024 * 1024;

    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);

    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(5),
    })
    {
        Timeout = TimeSpan.FromSeconds(20),
    };

    // Не больше четырёх загрузок одновременно.
    private static readonly SemaphoreSlim Downloads = new(4, 4);

    /// <summary>
    /// This is 0 until the first LoadAsync call and 1 for the rest of the run. Only the caller that
    /// flips it starts pruning.
    /// </summary>
    private static int _pruned;

    private static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelvaLin", "images");

    /// <summary>
    /// Загружает картинку по https-URL (из дискового кэша, если она там есть)
    /// или возвращает null. Декод идёт в пуле потоков, результат заморожен.
    /// </summary>
    public static async Task<ImageSource?> LoadAsync(string? url, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        try
        {
            PruneOnce();
            // This is the first 32 hex characters (128 bits) of SHA-256 over the absolute URI. The
            // same URL always maps to the same file, and the name holds only hex digits whatever
            // the URL contains.
            var hash = Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(uri.AbsoluteUri)))[..32];
            var path = Path.Combine(Folder, hash + ".img");
            if (!File.Exists(path))
            {
                await DownloadAsync(uri, path).ConfigureAwait(false);
            }
            return await Task.Run(() => Decode(path, decodeWidth)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Debug("Картинка ленты {Url} не загружена: {Error}", url, ex.Message);
            return null;
        }
    }

    private static async Task DownloadAsync(Uri uri, string path)
    {
        await Downloads.WaitAsync().ConfigureAwait(false);
        string? temp = null;
        try
        {
            // Пока ждали семафор, ту же картинку могла скачать параллельная загрузка.
            if (File.Exists(path))
            {
                return;
            }

            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length is null and compares false, so such responses rely only on
            // the byte count in the loop below.
            if (response.Content.Headers.ContentLength > MaxBytes)
            {
                throw new InvalidDataException("картинка больше 8 МБ");
            }

            Directory.CreateDirectory(Folder);
            // A random suffix per download keeps two writers of one image off the same temp file.
            // The image appears at path only through the move below, so it is never there
            // half-written.
            temp = path + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            await using (var file = File.Create(temp))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory())
                           .ConfigureAwait(false)) > 0)
                {
                    total += read;
                    if (total > MaxBytes)
                    {
                        throw new InvalidDataException("картинка больше 8 МБ");
                    }
                    await file.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                }
            }
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // This is released before the temp cleanup, so a Delete that throws cannot keep a slot
            // taken.
            Downloads.Release();

            // Недокачанный файл не должен копиться в кэше; после переноса удалять уже нечего.
            if (temp is not null)
            {
                File.Delete(temp);
            }
        }
    }

    private static ImageSource? Decode(string path, int decodeWidth)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit and lets go of it, so the catch below and
            // pruning can delete it. IgnoreImageCache keeps a re-downloaded file at the same path
            // from being served from WPF's cache.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodeWidth > 0)
            {
                image.DecodePixelWidth = decodeWidth;
            }
            image.EndInit();
            // Once frozen, the image can be used on the UI thread even though it was built on a
            // pool thread.
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            // Не картинка — удаляем из кэша, следующая загрузка скачает заново.
            try
            {
                File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }
    }

    // Один раз за запуск удаляет из кэша файлы старше MaxAge.
    private static void PruneOnce()
    {
        // If the folder does not exist yet, the flag still stays set, so nothing is pruned for the
        // rest of this run.
        if (Interlocked.Exchange(ref _pruned, 1) == 1 || !Directory.Exists(Folder))
        {
            return;
        }
        Task.Run(() =>
        {
            foreach (var file in Directory.EnumerateFiles(Folder))
            {
                try
                {
                    // Age counts from the last write, which is when the download finished.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > MaxAge)
                    {
                        File.Delete(file);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        });
    }
}
