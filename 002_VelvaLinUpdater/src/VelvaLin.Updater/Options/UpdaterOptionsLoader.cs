using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelvaLin.Updater.Exceptions;

namespace VelvaLin.Updater.Options;

/// <summary>
/// Загружает <see cref="UpdaterOptions"/> из <c>updater.json</c>.
/// Отсутствующий файл или отсутствующие поля получают значения по умолчанию; некорректный JSON и
/// неизвестные значения формата отклоняются с сообщением о месте ошибки.
/// </summary>
public static class UpdaterOptionsLoader
{
    public const string FileName = "updater.json";

    private const string ErrorPrefix = "Ошибка в updater.json: ";

    /// <summary>Общие настройки десериализации файла.</summary>
    private static readonly JsonSerializerOptions SerializerOptions = CreateSerializerOptions();

    /// <summary>
    /// Читает файл по пути <paramref name="filePath"/>. Возвращает настройки по умолчанию, если файл отсутствует.
    /// </summary>
    public static UpdaterOptions Load(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // File.Exists plus the FileNotFoundException catch below both give defaults, covering a
        // file removed between the check and the read.
        if (!File.Exists(filePath))
        {
            return new UpdaterOptions();
        }

        string json;
        try
        {
            json = File.ReadAllText(filePath);
        }
        catch (FileNotFoundException)
        {
            return new UpdaterOptions();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdaterConfigurationException(
                $"Не удалось прочитать {FileName}: {ex.Message}");
        }

        return Parse(json);
    }

    /// <summary>
    /// Разбирает JSON в <see cref="UpdaterOptions"/>. Отсутствующие поля получают значения по умолчанию; некорректный JSON
    /// отклоняется с сообщением о месте ошибки.
    /// </summary>
    public static UpdaterOptions Parse(string json)
    {
        // An empty file is an error, unlike a missing one.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new UpdaterConfigurationException($"{ErrorPrefix}файл пуст.");
        }

        // Файл может быть сохранён с UTF-8 BOM в начале.
        json = json.TrimStart('\uFEFF');

        UpdaterOptions? options;
        try
        {
            options = JsonSerializer.Deserialize<UpdaterOptions>(json, SerializerOptions);
        }
        catch (JsonException ex)
        {
            throw new UpdaterConfigurationException(
                $"{ErrorPrefix}{DescribeJsonError(ex)}");
        }

        // The JSON literal null deserializes to null, not to defaults.
        if (options is null)
        {
            throw new UpdaterConfigurationException(
                $"{ErrorPrefix}ожидался объект с настройками, получено null.");
        }

        // Example: "mirrors": [null] is rejected here.
        if (options.Mirrors.Any(m => m is null))
        {
            throw new UpdaterConfigurationException($"{ErrorPrefix}пустой элемент в списке mirrors.");
        }

        // JsonStringEnumConverter also accepts numbers, so "manifestFormat": 7 deserializes to an
        // undefined value. This check stops it.
        if (!Enum.IsDefined(options.ManifestFormat))
        {
            throw new UpdaterConfigurationException(
                $"{ErrorPrefix}неизвестный manifestFormat «{options.ManifestFormat}».");
        }

        if (!Enum.IsDefined(options.PackageFormat))
        {
            throw new UpdaterConfigurationException(
                $"{ErrorPrefix}неизвестный packageFormat «{options.PackageFormat}».");
        }

        return options;
    }

    /// <summary>
    /// Формулирует сбой чтения понятно и с местом в файле: строка и позиция — счёт с 1, как у
    /// редактора; путь — имя поля (<c>$.mirrors[0].baseUrl</c>).
    /// </summary>
    private static string DescribeJsonError(JsonException ex)
    {
        var where = new List<string>();

        if (ex.LineNumber is { } line)
        {
            where.Add("строка " + (line + 1).ToString(CultureInfo.InvariantCulture));
        }

        if (ex.BytePositionInLine is { } column)
        {
            where.Add("позиция " + (column + 1).ToString(CultureInfo.InvariantCulture));
        }

        // "$" is the root and names no field, so it is left out.
        if (!string.IsNullOrEmpty(ex.Path) && ex.Path != "$")
        {
            where.Add($"поле {ex.Path}");
        }

        var location = where.Count > 0 ? $" ({string.Join(", ", where)})" : string.Empty;

        // Сообщение BCL заканчивается хвостом «Path: … LineNumber: … BytePositionInLine: …» — место
        // ошибки уже указано выше, в тексте для пользователя хвост не нужен.
        var detail = ex.Message;
        var pathSuffixStart = detail.IndexOf(" Path: ", StringComparison.Ordinal);
        // Requires > 0, so a message starting with the suffix is kept whole rather than cut to
        // nothing.
        if (pathSuffixStart > 0)
        {
            detail = detail[..pathSuffixStart];
        }

        return $"некорректный JSON{location}. {detail}";
    }

    private static JsonSerializerOptions CreateSerializerOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            // Не-nullable свойства не принимают null из JSON.
            RespectNullableAnnotations = true,
            Converters = { new JsonStringEnumConverter() }
        };
        // The shared options are frozen. populateMissingResolver fills in the default resolver,
        // without which MakeReadOnly throws because no TypeInfoResolver is set.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
