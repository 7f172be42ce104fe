using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelvaLin.Shell.Services;

/// <summary>Кэш картинок оболочки. Битое имя или отсутствующий файл — пустой источник.</summary>
public static class ShellImages
{
    // Ключ — имя файла и ширина декодирования.
    private static readonly Dictionary<(string Name, int Width), ImageSource?> Cache = new();

    /// <summary>decodeWidth — ширина растра в пикселях (0 — целиком); аспект сохраняется.</summary>
    public static ImageSource? Load(string fileName, int decodeWidth = 0)
    {
        if (string.IsNullOrEmpty(fileName)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue((fileName, decodeWidth), out var cached)) return cached;
            ImageSource? source = null;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri($"pack://application:,,,/Assets/Images/{fileName}",
                    UriKind.Absolute);
                bi.CacheOption = BitmapCacheOption.OnLoad;
                if (decodeWidth > 0) bi.DecodePixelWidth = decodeWidth;
                bi.EndInit();
                // Freeze делает источник потокобезопасным.
                bi.Freeze();
                source = bi;
            }
            catch (Exception)
            {
                source = null;
            }
            Cache[(fileName, decodeWidth)] = source;
            return source;
        }
    }
}
