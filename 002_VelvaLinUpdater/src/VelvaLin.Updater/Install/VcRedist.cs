using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace VelvaLin.Updater.Install;

/// <summary>
/// Result of one attempt to install the Visual C++ x86 runtime: the classified outcome, the step
/// where the chain stopped (<c>download</c>, <c>signature</c>, <c>consent</c>, <c>start</c> or
/// <c>installer</c>), the installer's exit code, its product version, the downloaded size and
/// whether it ran as a repair of an already registered runtime.
/// </summary>
public sealed record VcRedistResult(
    VcRedistOutcome Outcome, string Step, int? ExitCode, string? Version, long Bytes, bool Repair);

/// <summary>
/// Rules for the official Visual C++ redistributable installer: trust check, command line and
/// exit-code classification.
/// </summary>
public static class VcRedist
{
    /// <summary>
    /// True when the file carries a valid Authenticode signature (WinVerifyTrust) whose signer is
    /// Microsoft Corporation. Always false off Windows and on any failure.
    /// </summary>
    public static bool IsTrustedInstaller(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return false;
        try
        {
            if (!WinTrust.Verify(path)) return false;
#pragma warning disable SYSLIB0057 // the signer of a signed file has no newer loader
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), "Microsoft Corporation",
                       StringComparison.Ordinal)
                   && signer.Subject.Contains("O=Microsoft Corporation", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException
                                       or UnauthorizedAccessException or DllNotFoundException
                                       or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Installer command line: repair when the runtime is already registered, install otherwise;
    /// always quiet and without a restart (the launcher never initiates the restart).
    /// </summary>
    public static string Arguments(bool repair) =>
        (repair ? "/repair" : "/install") + " /quiet /norestart";

    /// <summary>Maps the installer's exit code (see <see cref="VcRedistOutcome"/>).</summary>
    public static VcRedistOutcome OutcomeFor(int exitCode) => exitCode switch
    {
        0 => VcRedistOutcome.Installed,
        3010 => VcRedistOutcome.RebootRequired,
        1602 => VcRedistOutcome.Cancelled,
        1618 => VcRedistOutcome.Busy,
        _ => VcRedistOutcome.Failed,
    };

    /// <summary>WinVerifyTrust with the generic Authenticode policy, no UI.</summary>
    private static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Data
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProvFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid action, ref Data data);

        public static bool Verify(string path)
        {
            var file = new TrustFileInfo { StructSize = (uint)Marshal.SizeOf<TrustFileInfo>(), FilePath = path };
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(file, filePtr, false);
                var data = new Data
                {
                    StructSize = (uint)Marshal.SizeOf<Data>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    FileInfo = filePtr,
                    StateAction = StateActionVerify,
                };
                var action = GenericVerifyV2;
                var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                data.StateAction = StateActionClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return result == 0;
            }
            finally
            {
                Marshal.DestroyStructure<TrustFileInfo>(filePtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
