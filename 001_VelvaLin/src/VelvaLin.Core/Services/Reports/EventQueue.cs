using System.Text;
using VelvaLin.Updater.Install;
using VelvaLin.Updater.Reports;
using Serilog;

namespace VelvaLin.Core.Services.Reports;

/// <summary>
/// Надёжная очередь событий телеметрии: файл JSONL, одно событие на строку, старые сверху.
/// Событие переживает перезапуск, пока его не подтвердит сервер. Строка, которую не прочесть,
/// пропускается и выбрасывается при следующей перезаписи файла.
/// </summary>
/// <remarks>Потокобезопасна: <c>Track</c> пишет из любого потока, пока идёт <c>FlushAsync</c>.</remarks>
public sealed class EventQueue
{
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    private readonly string _path;
    private readonly object _lock = new();

    public EventQueue(string path)
    {
        _path = path;
    }

    /// <summary>Дописывает событие в конец очереди.</summary>
    public void Enqueue(LauncherEvent e)
    {
        var line = e.ToJsonLine() + "\n";
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.AppendAllText(_path, line, Utf8);
        }
    }

    /// <summary>До <paramref name="max"/> самых старых событий.</summary>
    public IReadOnlyList<LauncherEvent> Peek(int max)
    {
        lock (_lock)
        {
            return ReadAll().Take(max).ToList();
        }
    }

    /// <summary>Убирает из очереди события с этими id (и нечитаемые строки).</summary>
    public void Remove(IEnumerable<string> eventIds)
    {
        var ids = eventIds.ToHashSet(StringComparer.Ordinal);
        lock (_lock)
        {
            if (!File.Exists(_path)) return;
            var rest = ReadAll().Where(e => !ids.Contains(e.EventId)).ToList();
            if (rest.Count == 0)
            {
                File.Delete(_path);
                return;
            }

            new AtomicFileWriter().WriteAllBytes(_path,
                Utf8.GetBytes(string.Concat(rest.Select(e => e.ToJsonLine() + "\n"))));
        }
    }

    private List<LauncherEvent> ReadAll()
    {
        var events = new List<LauncherEvent>();
        if (!File.Exists(_path)) return events;

        var number = 0;
        foreach (var line in File.ReadLines(_path, Utf8))
        {
            number++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            LauncherEvent? e = null;
            try { e = LauncherEvent.FromJsonLine(line); }
            catch (System.Text.Json.JsonException) { }

            if (e is null) Log.Warning("Телеметрия: строка {Line} очереди испорчена — пропускаю", number);
            else events.Add(e);
        }
        return events;
    }
}
