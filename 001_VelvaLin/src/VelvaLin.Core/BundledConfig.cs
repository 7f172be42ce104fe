using System.IO;
using System.Reflection;

using Serilog;

namespace VelvaLin.Core;

/// <summary>
/// Настройки, зашитые в сборку рядом с кодом.
/// </summary>
/// <remarks>
/// Файл с тем же именем рядом с exe перекрывает зашитые настройки только при явном
/// включении (см. <see cref="OverrideVariable"/>); иначе он лишь отмечается в логе.
/// </remarks>
public static class BundledConfig
{
    /// <summary>
    /// Переменная, включающая перекрытие зашитых настроек из каталога программы.
    /// </summary>
    /// <remarks>
    /// По умолчанию выключена: файл, положенный рядом с exe, иначе молча перекрывал бы
    /// зашитые настройки. Включается явно: <c>ZALLAREX_CONFIG_OVERRIDE=1</c>.
    /// </remarks>
    public const string OverrideVariable = "ZALLAREX_CONFIG_OVERRIDE";

    /// <summary>
    /// Путь к файлу-перекрытию рядом с программой, если он есть.
    /// </summary>
    /// <remarks>
    /// Возвращает только когда перекрытие включено (см. <see cref="OverrideVariable"/>):
    /// иначе вызывающий сразу идёт к зашитому файлу. Найденный, но не использованный файл
    /// логируется предупреждением.
    /// </remarks>
    public static string? OverridePath(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(path)) return null;

        if (Environment.GetEnvironmentVariable(OverrideVariable) == "1")
            return path;

        Log.Warning("{File} рядом с exe не используется (перекрытие только при {Variable}=1) — встроенные настройки",
            fileName, OverrideVariable);
        return null;
    }

    /// <summary>Текст файла, зашитого в сборку под этим именем; <see langword="null"/>, если такого в ней нет.</summary>
    public static string? ReadEmbedded(string fileName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName);
        if (stream is null) return null;

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
