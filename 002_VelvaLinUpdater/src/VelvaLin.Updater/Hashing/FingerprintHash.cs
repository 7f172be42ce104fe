using System.Security.Cryptography;
using System.Text;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// Anonymized hardware fingerprint. Raw serials, GUIDs and volume ids are
/// never sent as-is; only these salted SHA-256 hashes go on the wire.
/// Fixed salt on purpose: the same value seen in two different reports
/// must still land in the same bucket.
/// </summary>
public static class FingerprintHash {
	private const string Salt = "zallarex-fp-v1:";

	public static string? Of(string? value) {
		var normalized = Normalize(value);
		if (normalized.Length == 0)
			return null;
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(Salt + normalized));
		return Convert.ToHexStringLower(bytes);
	}

	/// <summary>
	/// Hash of several parts as one bucket key (manufacturer+product+
	/// serial). Separator-joined after normalization so ("ab","c") and
	/// ("a","bc") cannot collide. Returns null when every part is
	/// placeholder/empty, so a blank board never becomes a ban target.
	/// </summary>
	public static string? Of(params string?[] parts) {
		var normalized = parts.Select(Normalize).ToArray();
		if (normalized.All(p => p.Length == 0))
			return null;
		return Of(string.Join("|", normalized));
	}

	/// <summary>
	/// Uppercase without spaces, hyphens, dots and colons, and
	/// sentinel/placeholder values collapse to empty: OEMs ship the
	/// literal string "0" or an all-F UUID and thousands of unrelated
	/// machines would share one bucket.
	/// </summary>
	internal static string Normalize(string? value) {
		if (string.IsNullOrWhiteSpace(value))
			return string.Empty;
		var sb = new StringBuilder(value.Length);
		var trimmed = value.Trim();
		for (var i = 0; i < trimmed.Length; i++) {
			var ch = trimmed[i];
			if (ch is not (' ' or '-' or '.' or ':'))
				sb.Append(char.ToUpperInvariant(ch));
		}
		var normalized = sb.ToString();
		var placeholder = normalized.Trim('0').Length == 0 || normalized.Trim('F').Length == 0;
		if (!placeholder)
			placeholder = normalized == "TOBEFILLEDBYOEM"
				|| normalized == "DEFAULTSTRING"
				|| normalized == "NONE"
				|| normalized == "SYSTEMSERIALNUMBER"
				|| normalized == "0123456789ABCDEF";
		return placeholder ? string.Empty : normalized;
	}
}
