using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Manifest;

/// <summary>
/// The <see cref="IManifestParser"/> used by the updater pipeline: routes a manifest source's
/// text to the right wire-format parser (<see cref="JsonManifestParser"/> or
/// <see cref="UpdateInfoXmlManifestParser"/>) according to
/// <see cref="UpdaterOptions.ManifestFormat"/>.
///
/// In <see cref="ManifestFormat.Auto"/> mode, the format is detected by the
/// first significant character of the content — see <see cref="DetectFormat"/>.
/// </summary>
public sealed class ManifestParserSelector : IManifestParser
{
    private readonly UpdaterOptions _options;
    private readonly JsonManifestParser _json;
    private readonly UpdateInfoXmlManifestParser _xml;

    /// <summary>Initializes a selector for the shared hasher provider and launcher options.</summary>
    public ManifestParserSelector(IFileHasherProvider hashers, UpdaterOptions options)
    {
        ArgumentNullException.ThrowIfNull(hashers);
        ArgumentNullException.ThrowIfNull(options);

        _options = options;
        _json = new JsonManifestParser(hashers, options);
        _xml = new UpdateInfoXmlManifestParser(hashers, options);
    }

    /// <inheritdoc />
    public Models.GameManifest Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        switch (_options.ManifestFormat)
        {
            case ManifestFormat.Auto:
                return DetectFormat(content) switch
                {
                    ManifestFormat.Json => _json.Parse(content),
                    _ => _xml.Parse(content),
                };

            case ManifestFormat.Json:
                if (FirstSignificantChar(content) == '<')
                    throw new ManifestFormatException(
                        "Ответ сервера не похож на JSON-манифест: он начинается с «<» (XML или HTML-страница), " +
                        "а в настройках указан формат JSON (updater.json → manifestFormat).");
                return _json.Parse(content);

            case ManifestFormat.UpdateInfoXml:
                if (FirstSignificantChar(content) == '{')
                    throw new ManifestFormatException(
                        "Ответ сервера не похож на UpdateInfo.xml: он начинается с «{» (JSON), а в настройках " +
                        "указан формат UpdateInfoXml (updater.json → manifestFormat).");
                return _xml.Parse(content);

            default:
                throw new UpdaterConfigurationException(
                    $"Неизвестный формат манифеста «{_options.ManifestFormat}» (updater.json → manifestFormat).");
        }
    }

    /// <summary>
    /// Detects the wire format from the first significant (non-whitespace, BOM-skipping)
    /// character of the content: <c>{</c> → <see cref="ManifestFormat.Json"/>,
    /// <c>&lt;</c> → <see cref="ManifestFormat.UpdateInfoXml"/>. Throws
    /// <see cref="ManifestFormatException"/> for empty content or any other first character.
    /// </summary>
    internal static ManifestFormat DetectFormat(string content)
    {
        var first = FirstSignificantChar(content);
        return first switch
        {
            '{' => ManifestFormat.Json,
            '<' => ManifestFormat.UpdateInfoXml,
            null => throw new ManifestFormatException("Некорректный манифест: сервер вернул пустой ответ."),
            _ => throw new ManifestFormatException(
                "Не удалось определить формат манифеста: ожидался JSON («{») или UpdateInfo.xml («<»), " +
                $"а ответ сервера начинается с {Show(first.Value)}."),
        };
    }

    /// <summary>
    /// First significant character of a manifest: skips one leading BOM and any whitespace,
    /// then returns the next character; <see langword="null"/> when none is left.
    /// </summary>
    private static char? FirstSignificantChar(string content)
    {
        var start = content.Length > 0 && content[0] == '\uFEFF' ? 1 : 0;
        for (var i = start; i < content.Length; i++)
        {
            if (!char.IsWhiteSpace(content[i]))
                return content[i];
        }

        return null;
    }

    /// <summary>Renders a character for an error message, quoting printable ones.</summary>
    private static string Show(char c) =>
        char.IsControl(c) || char.IsSurrogate(c)
            ? $"символа U+{(int)c:X4}"
            : $"«{c}»";
}
