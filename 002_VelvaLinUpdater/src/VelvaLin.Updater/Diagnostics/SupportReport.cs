/*
 * Turns a support report into JSON and seals that JSON into an armored text block that only the
 * holder of a matching RSA private key can read. SupportReport holds the report and builds a
 * schema-1 JSON object, merging system facts with network check results taken from the attached
 * DiagnosticResult. ToJsonBytes feeds SupportReportFile.Seal, which gzips the bytes, encrypts them
 * with a fresh AES-GCM key, wraps that key with RSA-OAEP SHA-256, and writes base64 between Begin
 * and End lines under Code and Key headers. Open reverses these steps, and the same code and key
 * id must reach both sides because Aad binds them into the authentication tag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaLin.Updater.Diagnostics;

/// <summary>
/// Snapshot of the local machine; SystemJson leaves out each nullable field that is null, while
/// GameRunning is always written.
/// </summary>
public sealed record SupportSystemInfo
{
    public string? Os { get; init; }
    public string? GameDir { get; init; }
    public bool? GameDirOk { get; init; }
    public string? GameDirError { get; init; }
    public long? DiskFree { get; init; }
    public bool GameRunning { get; init; }
}

public sealed record SupportReport
{
    public const string Manual = "manual";
    public const string Auto = "auto";

    public required string ReportId { get; init; }
    public required string InstallId { get; init; }
    public required string LauncherVersion { get; init; }
    public required string Kind { get; init; }
    public required string Reason { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public string? Message { get; init; }
    public required DiagnosticResult Diagnostic { get; init; }
    public required SupportSystemInfo System { get; init; }
    public string? Log { get; init; }
    public string? Code { get; init; }

    /// <summary>
    /// Any TargetKind other than Mirror, Argus or Support, including values not listed here, is
    /// reported as "reference".
    /// </summary>
    public static string Role(TargetKind kind) => kind switch
    {
        TargetKind.Mirror => "mirror",
        TargetKind.Argus => "argus",
        TargetKind.Support => "support",
        _ => "reference",
    };

    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(ToJson());

    /// <summary>
    /// created_at is whole Unix seconds, so sub-second precision is dropped; a null message, log or
    /// code still appears as a JSON null property.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["schema"] = 1,
        ["report_id"] = ReportId,
        ["install_id"] = InstallId,
        ["launcher_version"] = LauncherVersion,
        ["kind"] = Kind,
        ["reason"] = Reason,
        ["created_at"] = CreatedAt.ToUnixTimeSeconds(),
        ["message"] = Message,
        ["system"] = SystemJson(),
        ["network"] = NetworkJson(Diagnostic),
        ["log"] = Log,
        ["code"] = Code,
    };

    /// <summary>
    /// Network facts (proxy, adapters, DNS servers, verdict) are written into the system section
    /// instead of the network section. A null proxy becomes "none", and the verdict enum name is
    /// converted to lowercase snake case.
    /// </summary>
    private JsonObject SystemJson()
    {
        var network = Diagnostic.Network;
        var node = new JsonObject
        {
            ["os"] = System.Os,
            ["game_running"] = System.GameRunning,
            ["proxy"] = network.Proxy ?? "none",
            ["vpn"] = Array(network.VpnAdapters),
            ["adapters"] = Array(network.Adapters),
            ["dns_servers"] = Array(network.DnsServers),
            ["network_available"] = network.NetworkAvailable,
            ["verdict"] = Snake(Diagnostic.Verdict.ToString()),
        };
        // Optional values are added only when present, so readers must treat these keys as
        // possibly absent.
        if (Diagnostic.ClockSkewSeconds is { } skew) node["clock_skew_s"] = skew;
        if (System.GameDir is not null) node["game_dir"] = System.GameDir;
        if (System.GameDirOk is { } dirOk) node["game_dir_ok"] = dirOk;
        if (System.GameDirError is not null) node["game_dir_error"] = System.GameDirError;
        if (System.DiskFree is { } free) node["disk_free"] = free;
        return node;
    }

    /// <summary>
    /// Emits one target entry per check, in the order of result.Checks, plus the run's duration and
    /// its start time in Unix seconds.
    /// </summary>
    public static JsonObject NetworkJson(DiagnosticResult result)
    {
        var targets = new JsonArray();
        foreach (var c in result.Checks)
        {
            targets.Add(TargetJson(c));
        }
        return new JsonObject
        {
            ["targets"] = targets,
            ["duration_ms"] = result.DurationMs,
            ["started_at"] = result.StartedUtc.ToUnixTimeSeconds(),
        };
    }

    /// <summary>
    /// Describes one check as stages dns, tcp, tls, http and returns at the first failed stage, so
    /// the keys for later stages are absent rather than null.
    /// </summary>
    internal static JsonObject TargetJson(TargetCheck c)
    {
        var uri = c.Target.Probe;
        var node = new JsonObject
        {
            ["name"] = c.Target.Name,
            ["role"] = Role(c.Target.Kind),
            ["host"] = uri.Host,
            ["url"] = uri.GetLeftPart(UriPartial.Path),
        };
        var dnsOk = c.FailedAt != FailedStage.Dns;
        // A host given as a literal IPv4 or IPv6 address has no dns object, yet dnsOk stays true
        // unless FailedAt is Dns, so the tcp stage is still written.
        if (uri.HostNameType is not UriHostNameType.IPv4 and not UriHostNameType.IPv6)
        {
            node["dns"] = new JsonObject
            {
                ["ok"] = dnsOk,
                ["ms"] = c.DnsMs,
                ["addresses"] = Array(c.Addresses),
                ["error"] = dnsOk ? null : c.Error,
            };
        }
        if (!dnsOk) return node;

        var connectOk = c.FailedAt != FailedStage.Connect;
        node["tcp"] = new JsonObject
        {
            ["ok"] = connectOk,
            ["ms"] = c.ConnectMs,
            ["address"] = c.Addresses.Count > 0 ? c.Addresses[0] : null,
            ["error"] = connectOk ? null : c.Error,
        };
        if (!connectOk) return node;

        // The tls stage exists only for https probes; plain http goes straight from tcp to http.
        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            var tlsOk = c.FailedAt != FailedStage.Tls;
            node["tls"] = new JsonObject
            {
                ["ok"] = tlsOk,
                ["ms"] = c.TlsMs,
                ["issuer"] = c.CertificateIssuer,
                ["error_kind"] = tlsOk ? null : (c.ErrorKind ?? "other"),
                ["error"] = tlsOk ? null : c.Error,
            };
            if (!tlsOk) return node;
        }

        // HTTP success is the check's overall Ok flag, not a comparison with FailedStage.
        var httpOk = c.Ok;
        // Integer bytes per second, for example 50000 bytes over 200 ms gives 50000*1000/200 =
        // 250000; it is null when HttpMs is null or zero or when no bytes arrived.
        long? bps = c.HttpMs is > 0 && c.Bytes > 0 ? c.Bytes * 1000 / c.HttpMs.Value : null;
        node["http"] = new JsonObject
        {
            ["ok"] = httpOk,
            ["status"] = c.HttpStatus,
            ["ms"] = c.HttpMs,
            ["bytes"] = c.Bytes,
            ["bps"] = bps,
            ["error_kind"] = httpOk ? null : c.ErrorKind,
            ["error"] = httpOk ? null : c.Error,
        };
        return node;
    }

    private static JsonArray Array(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
        {
            array.Add(item);
        }
        return array;
    }

    /// <summary>
    /// Uses the built-in lower snake-case policy on a PascalCase name.
    /// </summary>
    private static string Snake(string pascal) => JsonNamingPolicy.SnakeCaseLower.ConvertName(pascal);
}

public static class SupportReportFile
{
    public const string Extension = ".loereport";
    public const string Begin = "-----BEGIN ZALLAREX SUPPORT REPORT-----";
    public const string End = "-----END ZALLAREX SUPPORT REPORT-----";

    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>
    /// Builds eight characters, each drawn with the cryptographic RNG uniformly from Alphabet, and
    /// puts the fixed prefix in front of them.
    /// </summary>
    public static string NewCode()
    {
        Span<char> chars = stackalloc char[8];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }
        return "ZALLAREX-" + new string(chars);
    }

    /// <summary>
    /// The blob layout is a 2-byte big-endian wrapped-key length, the wrapped key, a 12-byte nonce,
    /// the ciphertext (same length as the gzip data) and a 16-byte tag. With a 2048-bit RSA key the
    /// wrapped key is 256 bytes, so the nonce starts at 258 and the ciphertext at 270.
    /// </summary>
    public static string Seal(string code, string keyId, byte[] publicKeySpki, byte[] json)
    {
        var compressed = Gzip(json);
        var aesKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[compressed.Length];
        var tag = new byte[TagSize];
        using (var aes = new System.Security.Cryptography.AesGcm(aesKey, TagSize))
        {
            // Code and keyId go in as associated data, so editing either header line makes
            // decryption fail even though they travel in clear text.
            aes.Encrypt(nonce, compressed, ciphertext, tag, Aad(code, keyId));
        }

        byte[] wrapped;
        using (var rsa = System.Security.Cryptography.RSA.Create())
        {
            rsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            wrapped = rsa.Encrypt(aesKey, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256);
        }
        // The AES key is wiped once it has been wrapped, since nothing later needs it.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(aesKey);

        var blob = new byte[2 + wrapped.Length + NonceSize + ciphertext.Length + TagSize];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(blob, (ushort)wrapped.Length);
        wrapped.CopyTo(blob, 2);
        nonce.CopyTo(blob, 2 + wrapped.Length);
        ciphertext.CopyTo(blob, 2 + wrapped.Length + NonceSize);
        tag.CopyTo(blob, 2 + wrapped.Length + NonceSize + ciphertext.Length);

        var sb = new System.Text.StringBuilder();
        sb.Append(Begin).Append('\n')
            .Append("Code: ").Append(code).Append('\n')
            .Append("Key: ").Append(keyId).Append("\n\n");
        var base64 = Convert.ToBase64String(blob);
        // Base64 is split into lines of at most 76 characters; Open trims and rejoins them, so the
        // line length does not matter when reading.
        for (var i = 0; i < base64.Length; i += 76)
        {
            sb.Append(base64, i, Math.Min(76, base64.Length - i)).Append('\n');
        }
        sb.Append(End).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Lines before Begin are skipped and reading stops at End. Code and Key headers are recognised
    /// only before any body text has been collected, and a missing header stays null, which Aad
    /// turns into an empty segment.
    /// </summary>
    internal static (string Code, string KeyId, byte[] Json) Open(string text, System.Security.Cryptography.RSA privateKey)
    {
        var lines = text.Replace("\r", "").Split('\n');
        string? code = null, keyId = null;
        var body = new System.Text.StringBuilder();
        var inside = false;
        foreach (var line in lines)
        {
            if (line == Begin) { inside = true; continue; }
            if (line == End) break;
            if (!inside) continue;
            if (body.Length == 0 && line.StartsWith("Code: ", StringComparison.Ordinal)) { code = line[6..]; continue; }
            if (body.Length == 0 && line.StartsWith("Key: ", StringComparison.Ordinal)) { keyId = line[5..]; continue; }
            body.Append(line.Trim());
        }
        var blob = Convert.FromBase64String(body.ToString());
        // The length prefix tells where the wrapped key ends and the nonce begins; the tag is
        // taken from the last 16 bytes.
        var wrappedLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(blob);
        var aesKey = privateKey.Decrypt(blob.AsSpan(2, wrappedLength).ToArray(), System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256);
        var nonceAt = 2 + wrappedLength;
        var nonce = blob.AsSpan(nonceAt, NonceSize);
        // Ciphertext length is whatever remains after the prefix, wrapped key, nonce and tag.
        var ciphertext = blob.AsSpan(nonceAt + NonceSize, blob.Length - nonceAt - NonceSize - TagSize);
        var tag = blob.AsSpan(blob.Length - TagSize);
        var compressed = new byte[ciphertext.Length];
        using (var aes = new System.Security.Cryptography.AesGcm(aesKey, TagSize))
        {
            // AesGcm.Decrypt throws if the tag does not match the ciphertext and associated data,
            // so tampered text never reaches the gzip step.
            aes.Decrypt(nonce, ciphertext, tag, compressed, Aad(code, keyId));
        }
        using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);
        return (code!, keyId!, output.ToArray());
    }

    /// <summary>
    /// The associated data is a versioned prefix joined to code and keyId with '|'; a null part
    /// concatenates as empty.
    /// </summary>
    internal static byte[] Aad(string? code, string? keyId) => System.Text.Encoding.UTF8.GetBytes("ZALLAREX-SR1|" + code + "|" + keyId);

    private static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        // The gzip stream must be disposed before ToArray so its final block is flushed into
        // output; reading earlier would give truncated data.
        using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal))
        {
            gzip.Write(data);
        }
        return output.ToArray();
    }
}
