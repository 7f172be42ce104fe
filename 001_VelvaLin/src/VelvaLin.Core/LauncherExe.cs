using System.IO;

using VelvaLin.Updater.Reports;

using Serilog;

namespace VelvaLin.Core;

/// <summary>
/// Исполняемый файл лаунчера на диске — то, что игрок запускает.
/// </summary>
/// <remarks>
/// Первый запуск может переименовать exe, поэтому путь к нему хранится здесь
/// и обновляется после переименования.
/// </remarks>
public static class LauncherExe
{
    /// <summary>Путь к запущенному exe. Перевычисляется после переименования на диске.</summary>
    public static string Path { get; private set; } = Environment.ProcessPath!;

    /// <summary>
    /// Первый запуск дистрибутива: меняет имя на имя проекта.
    /// Безопасно для уже идущего процесса — на Windows открытый exe переименовать можно.
    /// Ошибка не важна: комфорта первого запуска он не стоит.
    /// </summary>
    public static void NormalizeDownloadedName()
    {
        var source = Path;
        if (source is null) return;
        // Целевое имя exe определяет Updater.Reports.
        var target = DownloadSource.RenameTarget(source);
        if (target is null) return;

        try
        {
            if (File.Exists(target))
            {
                // Файл с таким именем уже есть — чужой не затираем, остаёмся под прежним именем.
                Log.Information("Первый запуск: {Target} уже есть — имя exe не меняю", target);
                return;
            }

            File.Move(source, target);
            Path = target;
            Log.Information("Первый запуск: exe переименован в {Name}", System.IO.Path.GetFileName(target));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Первый запуск: не удалось переименовать exe — остаётся {Name}",
                System.IO.Path.GetFileName(source));
        }
    }
}
