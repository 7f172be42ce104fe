using System.Text.RegularExpressions;

namespace VelvaLin.Updater.Reports;

/// <summary>
/// Pure detection rules for spoofer footprints. Kept free of
/// registry/filesystem/WMI reads so the decisions are unit-testable;
/// callers feed them live data.
///
/// The practical targets are the persistent artifacts a spoofer cannot
/// erase: the driver binary it loads, its service registration, its
/// process and inconsistent CPU identity data.
/// </summary>
public static partial class SpoofTraces {
	public const int MaxTraces = 32;

	// Exact, case-sensitive CPUID vendor strings.
	private static readonly HashSet<string> KnownCpuVendors = new(StringComparer.Ordinal) {
		"GenuineIntel", "AuthenticAMD", "HygonGenuine", "CentaurHauls",
		"  Shanghai  ", "Shanghai", "VIA VIA VIA ", "GenuineTMx86", "Zhaoxin",
	};
	// Known loader/driver file names (file name only).
	private static readonly HashSet<string> KnownDriverFiles = new(StringComparer.OrdinalIgnoreCase) {
		"spf64.sys",
	};
	private static readonly HashSet<string> KnownProcesses = new(StringComparer.OrdinalIgnoreCase) {
		"Spoofer",
	};
	// Registered driver service names; a bare exact-name match, so keep
	// entries specific.
	private static readonly HashSet<string> KnownDriverServices = new(StringComparer.OrdinalIgnoreCase) {
		"L2Helper",
	};
	// Legit hardware utilities whose drivers don't live under the system
	// driver folders — never flag these as outside the system.
	private static readonly HashSet<string> AllowedOutsideDrivers = new(StringComparer.OrdinalIgnoreCase) {
		"ALSysIO64.sys", "ALSysIO.sys",     // Argus Monitor hardware monitoring
		"active64.sys",                     // Active@ Hard Drive Toolbox
		"WinDivert.sys", "WinDivert32.sys", "WinDivert64.sys", // WinDivert network driver
	};

	/// <summary>
	/// Driver under the user profile or the Windows temp folder with no
	/// extension or a random (case-flipping) name — the classic
	/// loader-stub pattern.
	/// </summary>
	public static bool IsThrowawayDriver(string serviceName, string? imagePath,
			string? userProfile, string windowsTemp) {
		// A null image path fails both checks and returns here, so the path calls below only get a
		// real path.
		if (!IsUnder(imagePath, userProfile) && !IsUnder(imagePath, windowsTemp))
			return false;
		var fileName = Path.GetFileName(imagePath);
		// A missing extension is enough; otherwise either the file stem or the service name must
		// look random.
		return !Path.HasExtension(fileName)
			|| LooksRandomWord(Path.GetFileNameWithoutExtension(fileName))
			|| LooksRandomWord(serviceName);
	}

	/// <summary>
	/// Only the file name is compared, so the directory does not matter.
	/// </summary>
	public static bool IsKnownDriverFile(string? imagePath)
		=> KnownDriverFiles.Contains(Path.GetFileName(imagePath));

	public static bool IsKnownDriverService(string serviceName)
		=> KnownDriverServices.Contains(serviceName);

	/// <summary>
	/// A driver binary living outside every given system folder, unless
	/// it is a known legitimate utility driver. Evaluated on the already
	/// resolved folder list; comparison ignores case.
	/// </summary>
	public static bool IsDriverOutsideSystem(string? imagePath, IEnumerable<string> systemFolders) {
		if (AllowedOutsideDrivers.Contains(Path.GetFileName(imagePath)))
			return false;
		// An empty folder list flags every driver not on the allow list.
		return !systemFolders.Any(folder => IsUnder(imagePath, folder));
	}

	public static bool IsKnownProcess(string processName) => KnownProcesses.Contains(processName);

	/// <summary>
	/// CPUID vendor string outside the known-vendor table.
	/// </summary>
	public static bool IsUnknownCpuVendor(string? vendor) => vendor is not null && !KnownCpuVendors.Contains(vendor);

	/// <summary>
	/// Mixed-case alphanumeric blobs of at least 8 characters: requires
	/// at least two uppercase letters, two lowercase letters and one
	/// digit, so a plain hex string or an all-uppercase serial never
	/// matches.
	/// </summary>
	public static bool LooksGenerated(string? value) {
		if (value is null || !AlphaNumeric().IsMatch(value))
			return false;
		var upper = value.Count(char.IsAsciiLetterUpper);
		var lower = value.Count(char.IsAsciiLetterLower);
		var digits = value.Count(char.IsAsciiDigit);
		return upper >= 2 && lower >= 2 && digits >= 1;
	}

	/// <summary>
	/// Processor id reported by WMI disagrees with what the executing
	/// core reports (EDX and EAX of CPUID leaf 1). Only well-formed
	/// 16-digit hex ids are compared; anything else stays silent.
	/// </summary>
	public static bool CpuIdMismatch(string? wmiProcessorId, uint eax, uint edx) {
		// A null id yields a null length, which is not 16, so All never sees null.
		if (wmiProcessorId?.Length != 16 || !wmiProcessorId.All(char.IsAsciiHexDigit))
			return false;
		// Expected id is EDX then EAX, each as eight uppercase hex digits; edx 0x1F and eax 0xA0
		// give "0000001F000000A0". Case is ignored on the WMI side.
		return !wmiProcessorId.Equals($"{edx:X8}{eax:X8}", StringComparison.OrdinalIgnoreCase);
	}

	private static bool LooksRandomWord(string name) {
		// Names under 12 characters or holding anything but ASCII letters are never random; with
		// integer division, 12 letters need 3 case flips and 16 need 4.
		if (name.Length < 12 || !name.All(char.IsAsciiLetter))
			return false;
		var transitions = 0;
		for (var i = 1; i < name.Length; i++)
			if (char.IsAsciiLetterUpper(name[i]) != char.IsAsciiLetterUpper(name[i - 1]))
				transitions++;
		return transitions >= name.Length / 4; // "QwZxHjkLmNpR" yes; "ZwiftApp" no
	}

	/// <summary>
	/// Trimming then re-adding one backslash makes "C:\Windows" and "C:\Windows\" behave alike and
	/// keeps "C:\WindowsApps\x" from counting as under "C:\Windows". A null or empty folder never
	/// matches.
	/// </summary>
	private static bool IsUnder(string? path, string? folder)
		=> !string.IsNullOrEmpty(folder) && path is not null && path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

	[GeneratedRegex(@"^[A-Za-z0-9]{8,}$")]
	private static partial Regex AlphaNumeric();
}
