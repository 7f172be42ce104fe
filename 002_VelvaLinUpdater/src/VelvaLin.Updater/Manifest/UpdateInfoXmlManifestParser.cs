/*
 * Reads an XML update manifest into a RawManifest and hands it, with the cleaned text, to a
 * ManifestBuilder that produces the GameManifest. Every element and attribute lookup goes through
 * Key, and only the first match of each name is used. Errors found here become a
 * ManifestFormatException that names the file at fault.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Parser of the UpdateInfo XML manifest. Element and attribute names mirror the JSON keys and are compared the same
/// way (case-insensitive, '_' and '-' ignored):
/// <code>
/// &lt;UpdateInfo version="1.0.3" branch="main" hashAlgorithm="crc32"&gt;
///   &lt;Mirrors&gt;&lt;Mirror&gt;https://cdn.example/client/&lt;/Mirror&gt;&lt;/Mirrors&gt;
///   &lt;Files&gt;&lt;File path="system/l2.ini" size="1234" crc32="1a2b3c4d" url="…" packedSize="…"
///          verifyHash="true" quickUpdate="false"/&gt;&lt;/Files&gt;
/// &lt;/UpdateInfo&gt;
/// </code>
/// It is the only source of <see cref="RawManifestFile.VerifyHash"/> and <see cref="RawManifestFile.QuickUpdate"/>.
/// </summary>
public sealed class UpdateInfoXmlManifestParser(IFileHasherProvider hashers, UpdaterOptions options) : IManifestParser
{
    /// <summary>
    /// A DOCTYPE makes the reader throw, which ends in the XmlException branch below; with no
    /// resolver, no external resource is fetched.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
    };

    private readonly ManifestBuilder _builder = new(hashers, options);

    public GameManifest Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        var cleaned = ManifestBuilder.StripBom(content);
        if (string.IsNullOrWhiteSpace(cleaned))
            throw new ManifestFormatException("Некорректный манифест: сервер вернул пустой ответ.");

        XElement root;
        try
        {
            using var reader = XmlReader.Create(new StringReader(cleaned), ReaderSettings);
            // Load throws XmlException when there is no root element, so the null-forgiving Root
            // is reached only when a root exists.
            root = XDocument.Load(reader).Root!;
        }
        catch (XmlException ex)
        {
            throw new ManifestFormatException($"Манифест не является корректным XML (строка {ex.LineNumber}).", ex);
        }

        if (Key(root.Name) != "updateinfo")
            throw new ManifestFormatException(
                $"Некорректный манифест: корневой элемент должен называться UpdateInfo, а не «{root.Name.LocalName}».");

        var filesElement = Child(root, "files")
            ?? throw new ManifestFormatException("Некорректный манифест: нет списка файлов (Files).");

        // The counter is bumped inside the lambda, and ToList runs the query at once in document
        // order, so the third File without a path is reported as №3.
        var index = 0;
        var files = Children(filesElement, "file").Select(f => ReadFile(f, index++)).ToList();

        // A missing Mirrors element yields an empty list; mirror texts are only trimmed here, so
        // an empty one is passed on as an empty string.
        var raw = new RawManifest
        {
            Version = Attribute(root, "version"),
            Branch = Attribute(root, "branch"),
            HashAlgorithm = Attribute(root, "hashalgorithm"),
            Mirrors = Child(root, "mirrors") is { } mirrors
                ? Children(mirrors, "mirror").Select(m => m.Value.Trim()).ToList()
                : [],
            Files = files,
        };

        return _builder.Build(raw, cleaned);
    }

    private static RawManifestFile ReadFile(XElement element, int index)
    {
        // An empty attribute counts as absent, as an empty hash does in the JSON manifest.
        var crc32 = Attribute(element, "crc32") is { Length: > 0 } crc ? crc : null;
        var hash = Attribute(element, "hash") is { Length: > 0 } h ? h : null;
        // Path and size are the only required attributes; a missing one stops the whole parse.
        var path = Attribute(element, "path")
            ?? throw new ManifestFormatException($"Некорректный манифест: у файла №{index + 1} не указан путь.");

        // crc32 wins over hash. With both set, Hash takes crc32 and AlternateHash takes hash. With
        // only hash, Hash takes it and AlternateHash stays null. With neither, Hash is the empty
        // string.
        return new RawManifestFile
        {
            Path = path,
            RemotePath = Attribute(element, "url"),
            Size = ReadLong(element, "size", path) ?? throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{ManifestBuilder.Shorten(path)}» не указан размер."),
            Hash = crc32 ?? hash ?? string.Empty,
            AlternateHash = crc32 is null ? null : hash,
            PackedSize = ReadLong(element, "packedsize", path),
            VerifyHash = ReadBool(element, "verifyhash", path) ?? true,
            QuickUpdate = ReadBool(element, "quickupdate", path) ?? false,
        };
    }

    private static long? ReadLong(XElement element, string key, string path)
    {
        var text = Attribute(element, key);
        if (text is null)
            return null;
        // Attribute has already trimmed the text; NumberStyles.Integer also allows a leading sign,
        // so "-5" parses while "1.5" or "1e3" throws.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return value;
        throw new ManifestFormatException(
            $"Некорректный манифест: у файла «{ManifestBuilder.Shorten(path)}» значение {key} «{ManifestBuilder.Shorten(text)}» не является целым числом.");
    }

    private static bool? ReadBool(XElement element, string key, string path)
    {
        var text = Attribute(element, key);
        if (text is null)
            return null;
        // bool.TryParse ignores case, so "TRUE" is accepted, but "1" and "yes" throw.
        if (bool.TryParse(text, out var value))
            return value;
        throw new ManifestFormatException(
            $"Некорректный манифест: у файла «{ManifestBuilder.Shorten(path)}» значение {key} «{ManifestBuilder.Shorten(text)}» должно быть true или false.");
    }

    /// <summary>Names are compared as the JSON manifest compares its keys.</summary>
    private static string Key(XName name) => JsonManifestParser.CanonicalKey(name.LocalName);

    /// <summary>
    /// Returns the trimmed value of the first attribute whose canonical name equals key, or null
    /// when none matches. The key is compared as is, so callers pass lowercase names without
    /// separators.
    /// </summary>
    private static string? Attribute(XElement element, string key)
        => element.Attributes().FirstOrDefault(a => Key(a.Name) == key)?.Value.Trim();

    private static XElement? Child(XElement element, string key) => Children(element, key).FirstOrDefault();

    /// <summary>
    /// Looks only at direct children; Child takes the first, so a second Files element is ignored.
    /// </summary>
    private static IEnumerable<XElement> Children(XElement element, string key)
        => element.Elements().Where(e => Key(e.Name) == key);
}
