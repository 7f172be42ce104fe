using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// Request signature shared between launcher and server. Canonical form
/// is "v1\n{unixSeconds}\n{nonce}\n{hex(sha256(body))}", signed with
/// HMAC-SHA256 and sent as Base64. Body is the exact serialized UTF-8
/// bytes the client sends.
/// </summary>
public static class ReportSignature {
	public const string TimestampHeader = "X-Zallarex-Timestamp";
	public const string NonceHeader = "X-Zallarex-Nonce";
	public const string SignatureHeader = "X-Zallarex-Signature";

	public static string Compute(byte[] key, long unixSeconds, string nonce, ReadOnlySpan<byte> body) {
		ArgumentNullException.ThrowIfNull(key);
		ArgumentNullException.ThrowIfNull(nonce);
		var bodyHash = Convert.ToHexStringLower(SHA256.HashData(body));
		var canonical = string.Create(
			CultureInfo.InvariantCulture,
			$"v1\n{unixSeconds}\n{nonce}\n{bodyHash}");
		return Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(canonical)));
	}
}
