using System.Security.Cryptography;
using System.Text;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Patching;

/// <summary>
/// Назначает временным файлам имена, которые можно создавать до
/// проверки всех путей манифеста без столкновений по регистру.
/// </summary>
internal static class PartFileNaming
{
    public const string PartExtension = ".part";

    /// <summary>Число байтов хэша пути в имени.</summary>
    private const int PathKeyBytes = 8;

    /// <summary>
    /// Наибольшее число символов хэша файла в имени.
    /// </summary>
    private const int MaxHashChars = 64;

    /// <summary>
    /// Возвращает путь служебной папки внутри корня клиента по имени,
    /// заданному в параметрах патчера.
    /// </summary>
    public static string GetTempDirectory(string clientDirFull, UpdaterOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirFull);
        ArgumentNullException.ThrowIfNull(options);

        string name = options.TempDirectoryName;
        if (string.IsNullOrWhiteSpace(name)
            || name.IndexOfAny(['/', '\\']) >= 0
            || name == "."
            || name == ".."
            || Path.IsPathRooted(name))
        {
            throw new UpdaterConfigurationException(
                "Некорректное имя служебной папки tempDirectoryName.");
        }

        return Path.Combine(clientDirFull, name);
    }

    /// <summary>
    /// Путь к временному файлу пакета внутри служебной папки.
    /// </summary>
    public static string GetPartPath(string tempDir, ManifestFile file)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tempDir);

        return Path.Combine(tempDir, GetPartFileName(file));
    }

    /// <summary>
    /// Имя временного файла: префикс хэша пути снимает зависимость от регистра,
    /// хэш содержимого фиксирует версию файла — версии не перекрывают друг друга.
    /// </summary>
    public static string GetPartFileName(ManifestFile file)
    {
        ArgumentNullException.ThrowIfNull(file);

        byte[] pathBytes = Encoding.UTF8.GetBytes(file.LocalPath.ToLowerInvariant());
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(pathBytes, hash);

        return Convert.ToHexStringLower(hash[..PathKeyBytes])
               + "-" + SanitizeHash(file.Hash)
               + PartExtension;
    }

    private static string SanitizeHash(string hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return "0";
        }

        // В имени оставляем только безопасные символы: манифест недоверен,
        // и в .part не должно пролезть ничего, что меняет путь или
        // зависит от файловой системы.
        var sb = new StringBuilder(Math.Min(hash.Length, MaxHashChars));
        foreach (char c in hash)
        {
            if (sb.Length == MaxHashChars)
            {
                break;
            }

            if (char.IsAsciiLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.Length == 0 ? "0" : sb.ToString();
    }
}
