/*
 * Turns JSON manifest text into a RawManifest and hands it, together with the cleaned text, to a
 * ManifestBuilder that produces the GameManifest. Parse strips a BOM, rejects blank input and
 * parses the text with comments and trailing commas allowed. ReadRoot then walks the root object
 * and calls ReadFile for each element of files. Property names are compared after CanonicalKey, so
 * unknown keys are skipped and a known key written twice in any spelling is an error. JSON syntax
 * errors and invalid string characters are rethrown as ManifestFormatException, which is how every
 * format problem reaches the caller.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using VelvaLin.Updater.Abstractions;
using VelvaLin.Updater.Exceptions;
using VelvaLin.Updater.Models;
using VelvaLin.Updater.Options;

namespace VelvaLin.Updater.Manifest;

/// <summary>
/// Парсер JSON-манифеста.
/// </summary>
public sealed class JsonManifestParser(IFileHasherProvider hashers, UpdaterOptions options) : IManifestParser
{
    // Известные ключи формата в каноническом виде: нижний регистр, без «_» и «-».
    private const string KeyVersion = "version";
    private const string KeyBranch = "branch";
    private const string KeyHashAlgorithm = "hashalgorithm";
    private const string KeyMirrors = "mirrors";
    private const string KeyFiles = "files";

    /// <summary>
    /// Keys of a single files element; they are looked up only inside those elements, never at the
    /// root.
    /// </summary>
    private const string KeyPath = "path";
    private const string KeySize = "size";
    private const string KeyCrc32 = "crc32";
    private const string KeyHash = "hash";
    private const string KeyUrl = "url";
    private const string KeyPackedSize = "packedsize";

    /// <summary>
    /// Whitelist for CollectKnown at the root. Entries are already canonical, so an ordinal
    /// comparer is enough.
    /// </summary>
    private static readonly HashSet<string> RootKeys = new(StringComparer.Ordinal)
    {
        KeyVersion, KeyBranch, KeyHashAlgorithm, KeyMirrors, KeyFiles
    };

    private static readonly HashSet<string> FileKeys = new(StringComparer.Ordinal)
    {
        KeyPath, KeySize, KeyCrc32, KeyHash, KeyUrl, KeyPackedSize
    };

    // Комментарии и хвостовые запятые в манифесте допускаются.
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Built once from the injected hasher provider and options, then reused by every Parse call on
    /// this instance.
    /// </summary>
    private readonly ManifestBuilder _builder = new(hashers, options);

    public GameManifest Parse(string content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // BOM в начале ответа отбрасывается.
        string cleaned = ManifestBuilder.StripBom(content);
        // A response that is empty or only whitespace after BOM removal gets its own message
        // instead of a JSON syntax error.
        if (string.IsNullOrWhiteSpace(cleaned))
        {
            throw new ManifestFormatException("Некорректный манифест: сервер вернул пустой ответ.");
        }

        RawManifest raw;
        try
        {
            using JsonDocument document = JsonDocument.Parse(cleaned, DocumentOptions);
            // ReadRoot must run before the document is disposed, because JsonElement values stop
            // being valid after that. RawManifest keeps only extracted strings and numbers, so it
            // outlives the document.
            raw = ReadRoot(document.RootElement);
        }
        catch (JsonException ex)
        {
            // JsonException.LineNumber is zero-based, so a fault on LineNumber 0 is reported as
            // "строка 1". When the line is unknown, no position is added.
            string position = ex.LineNumber is { } line ? $" (строка {line + 1})" : string.Empty;
            throw new ManifestFormatException($"Манифест не является корректным JSON{position}.", ex);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Одиночный суррогат в строке проявляется не как JsonException, а при чтении значения.
            throw new ManifestFormatException(
                "Некорректный манифест: строка в JSON содержит недопустимый символ (одиночный суррогат UTF-16).",
                ex);
        }

        // The builder gets the BOM-stripped text as well as the parsed fields.
        return _builder.Build(raw, cleaned);
    }

    private static RawManifest ReadRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ManifestFormatException("Некорректный манифест: корень JSON должен быть объектом { … }.");
        }

        // Duplicates are found after canonicalization, so "files" next to "Files" or
        // "hash_algorithm" next to "hashAlgorithm" is rejected. The message shows the name as it
        // was written.
        Dictionary<string, JsonProperty> fields = CollectKnown(root, RootKeys, out string? duplicate);
        if (duplicate is not null)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: свойство «{ManifestBuilder.Shorten(duplicate)}» указано несколько раз.");
        }

        // A missing files key and an explicit null both count as absent. Any other non-array kind
        // gets the separate message below.
        if (!fields.TryGetValue(KeyFiles, out JsonProperty filesProperty) ||
            filesProperty.Value.ValueKind == JsonValueKind.Null)
        {
            throw new ManifestFormatException("Некорректный манифест: нет списка файлов (files).");
        }

        if (filesProperty.Value.ValueKind != JsonValueKind.Array)
        {
            throw new ManifestFormatException("Некорректный манифест: files должен быть массивом.");
        }

        // The index is passed on only so that messages can give a 1-based element number.
        List<RawManifestFile> files = new(filesProperty.Value.GetArrayLength());
        int index = 0;
        foreach (JsonElement element in filesProperty.Value.EnumerateArray())
        {
            files.Add(ReadFile(element, index++));
        }

        // A missing optional root field and a JSON null both become null. Missing mirrors give an
        // empty list.
        return new RawManifest
        {
            Version = fields.TryGetValue(KeyVersion, out JsonProperty version) ? ReadVersion(version.Value) : null,
            Branch = fields.TryGetValue(KeyBranch, out JsonProperty branch) ? ReadRootString(branch) : null,
            HashAlgorithm = fields.TryGetValue(KeyHashAlgorithm, out JsonProperty algorithm)
                ? ReadRootString(algorithm)
                : null,
            Mirrors = fields.TryGetValue(KeyMirrors, out JsonProperty mirrors) ? ReadMirrors(mirrors.Value) : [],
            Files = files
        };
    }

    private static RawManifestFile ReadFile(JsonElement element, int index)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: элемент №{index + 1} списка files должен быть объектом.");
        }

        // The duplicate check is deferred until the path is known, so the error can name the file.
        Dictionary<string, JsonProperty> fields = CollectKnown(element, FileKeys, out string? duplicate);

        string? path = null;
        if (fields.TryGetValue(KeyPath, out JsonProperty pathProperty))
        {
            path = pathProperty.Value.ValueKind switch
            {
                JsonValueKind.String => pathProperty.Value.GetString(),
                JsonValueKind.Null => null,
                _ => throw new ManifestFormatException(
                    $"Некорректный манифест: у файла №{index + 1} путь (path) должен быть строкой.")
            };
        }

        // A missing key, JSON null, an empty string and whitespace all end here. The stored Path
        // keeps the original untrimmed text; only the name used in messages is trimmed.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ManifestFormatException($"Некорректный манифест: у файла №{index + 1} не указан путь (path).");
        }

        string name = ManifestBuilder.Shorten(path.Trim());
        if (duplicate is not null)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{name}» свойство «{ManifestBuilder.Shorten(duplicate)}» указано несколько раз.");
        }

        // Size is required, and JSON null counts as missing.
        if (!fields.TryGetValue(KeySize, out JsonProperty sizeProperty) ||
            sizeProperty.Value.ValueKind == JsonValueKind.Null)
        {
            throw new ManifestFormatException($"Некорректный манифест: у файла «{name}» не указан размер (size).");
        }

        long size = ReadInt64(sizeProperty, name);

        // crc32 — основной хеш; hash — запасной, если crc32 не указан или пуст.
        string? primaryHash = fields.TryGetValue(KeyCrc32, out JsonProperty crc32) ? ReadHash(crc32, name) : null;
        // Example: crc32 "1a2b" and hash "ff" give Hash "1a2b" and AlternateHash "ff". If crc32 is
        // "" instead, ReadHash turns it into null, so Hash becomes "ff" and AlternateHash null.
        string? fallbackHash = fields.TryGetValue(KeyHash, out JsonProperty hash) ? ReadHash(hash, name) : null;
        if (primaryHash is null && fallbackHash is null)
        {
            throw new ManifestFormatException(
                $"Некорректный манифест: у файла «{name}» не указана контрольная сумма (crc32 или hash).");
        }

        // A whitespace-only url is turned into a null RemotePath when the record is built.
        string? remotePath = null;
        if (fields.TryGetValue(KeyUrl, out JsonProperty url))
        {
            remotePath = url.Value.ValueKind switch
            {
                JsonValueKind.String => url.Value.GetString(),
                JsonValueKind.Null => null,
                _ => throw new ManifestFormatException(
                    $"Некорректный манифест: у файла «{name}» адрес (url) должен быть строкой.")
            };
        }

        long? packedSize = null;
        // packedsize is optional and null means absent; any other value must pass ReadInt64 or the
        // manifest is rejected.
        if (fields.TryGetValue(KeyPackedSize, out JsonProperty packed) && packed.Value.ValueKind != JsonValueKind.Null)
        {
            packedSize = ReadInt64(packed, name);
        }

        // fallbackHash cannot be null when primaryHash is null, because that case already threw
        // above.
        return new RawManifestFile
        {
            Path = path,
            RemotePath = string.IsNullOrWhiteSpace(remotePath) ? null : remotePath,
            Size = size,
            Hash = primaryHash ?? fallbackHash!,
            AlternateHash = primaryHash is not null ? fallbackHash : null,
            PackedSize = packedSize
        };
    }

    /// <summary>
    /// Ключи JSON без учёта регистра и без разделителей: «HashAlgorithm» → «hashalgorithm».
    /// </summary>
    internal static string CanonicalKey(string name) =>
        name.Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .ToLowerInvariant();

    /// <summary>
    /// The first occurrence of each known key is kept in the map. Later repeats are not stored, and
    /// only the first repeated name is reported through duplicate.
    /// </summary>
    private static Dictionary<string, JsonProperty> CollectKnown(
        JsonElement obj,
        HashSet<string> known,
        out string? duplicate)
    {
        duplicate = null;
        Dictionary<string, JsonProperty> map = new(StringComparer.Ordinal);
        foreach (JsonProperty property in obj.EnumerateObject())
        {
            // For example, "Packed_Size" and "packed-size" both become "packedsize".
            string key = CanonicalKey(property.Name);

            // Неизвестные свойства пропускаются.
            if (!known.Contains(key))
            {
                continue;
            }

            if (!map.TryAdd(key, property))
            {
                // ??= keeps the first repeated name if several keys repeat.
                duplicate ??= property.Name;
            }
        }

        return map;
    }

    /// <summary>
    /// A numeric version is kept as its raw JSON text, so 1.10 stays "1.10" instead of being read
    /// as the number 1.1.
    /// </summary>
    private static string? ReadVersion(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number => value.GetRawText(),
        JsonValueKind.Null => null,
        _ => throw new ManifestFormatException("Некорректный манифест: версия (version) должна быть строкой или числом.")
    };

    /// <summary>
    /// Used for branch and hashAlgorithm. The error message names the property as it was spelled in
    /// the manifest.
    /// </summary>
    private static string? ReadRootString(JsonProperty property) => property.Value.ValueKind switch
    {
        JsonValueKind.String => property.Value.GetString(),
        JsonValueKind.Null => null,
        _ => throw new ManifestFormatException(
            $"Некорректный манифест: свойство «{ManifestBuilder.Shorten(property.Name)}» должно быть строкой.")
    };

    /// <summary>
    /// Зеркала сервера; значение иного типа и нестроковые элементы игнорируются.
    /// </summary>
    private static IReadOnlyList<string> ReadMirrors(JsonElement value)
    {
        // Unlike the other fields, a mirrors value of the wrong type does not throw; it yields an
        // empty list.
        if (value.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        List<string> mirrors = [];
        foreach (JsonElement element in value.EnumerateArray())
        {
            if (element.ValueKind == JsonValueKind.String && element.GetString() is { } mirror)
            {
                mirrors.Add(mirror);
            }
        }

        return mirrors;
    }

    /// <summary>
    /// Хеш — строка; пустое значение считается отсутствующим, значение иного типа — нарушение формата.
    /// </summary>
    private static string? ReadHash(JsonProperty property, string fileName) => property.Value.ValueKind switch
    {
        JsonValueKind.String => property.Value.GetString() is { } text && !string.IsNullOrWhiteSpace(text) ? text : null,
        JsonValueKind.Null => null,
        _ => throw new ManifestFormatException(
            $"Некорректный манифест: у файла «{fileName}» контрольная сумма ({ManifestBuilder.Shorten(property.Name)}) должна быть строкой.")
    };

    /// <summary>
    /// Accepts a JSON number that fits in a long, or a string parsed with the invariant culture.
    /// NumberStyles.Integer allows surrounding whitespace and a sign, so " 42 " gives 42 and "-5"
    /// gives -5. Fractions like 1.5 and numbers outside the long range are rejected.
    /// </summary>
    private static long ReadInt64(JsonProperty property, string fileName)
    {
        JsonElement value = property.Value;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number))
        {
            return number;
        }

        // Число в строке тоже принимается.
        if (value.ValueKind == JsonValueKind.String &&
            long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
        {
            return parsed;
        }

        // The message includes the offending raw JSON, shortened.
        throw new ManifestFormatException(
            $"Некорректный манифест: у файла «{fileName}» поле {ManifestBuilder.Shorten(property.Name)} должно быть " +
            $"целым числом, а не {ManifestBuilder.Shorten(value.GetRawText())}.");
    }
}
