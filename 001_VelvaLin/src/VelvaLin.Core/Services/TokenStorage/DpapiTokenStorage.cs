using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelvaLin.Core.Services.TokenStorage;

/// <summary>
/// Шифрует refresh-токен через DPAPI (CurrentUser) и хранит в AppData.
/// Все сбои I/O и DPAPI проглатываются.
/// </summary>
public sealed class DpapiTokenStorage : ITokenStorage
{
    public static readonly DpapiTokenStorage Instance = new();

    private static readonly string TokenPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelvaLin", "auth.dat");

    private DpapiTokenStorage()
    {
    }

    /// <summary>Шифрует refresh-токен через DPAPI и сохраняет в AppData.</summary>
    /// <remarks>
    /// Сбои I/O и DPAPI проглатываются: токен тогда просто не сохранится.
    /// </remarks>
    public void Save(string refreshToken)
    {
        try
        {
            var plaintext = Encoding.UTF8.GetBytes(refreshToken);
            var encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllBytes(TokenPath, encrypted);
        }
        catch { }
    }

    /// <summary>Читает и расшифровывает refresh-токен; <see langword="null"/>, если токена нет или расшифровать не удалось.</summary>
    /// <remarks>
    /// Файл, который нельзя прочитать или расшифровать (другой пользователь, сменившиеся ключи),
    /// удаляется.
    /// </remarks>
    public string? Load()
    {
        if (!File.Exists(TokenPath)) return null;
        try
        {
            var encrypted = File.ReadAllBytes(TokenPath);
            var plaintext = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plaintext);
        }
        catch
        {
            // Битый файл удаляем; null скажет войти снова.
            Clear();
            return null;
        }
    }

    /// <summary>Удаляет сохранённый токен; сбои I/O проглочены.</summary>
    public void Clear()
    {
        try { File.Delete(TokenPath); } catch { }
    }
}
