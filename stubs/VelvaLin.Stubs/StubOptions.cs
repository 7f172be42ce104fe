// Stand-in for the game's servers: command-line options of the local stand-in (backend API and update mirror).
namespace VelvaLin.Stubs;

/// <summary>One sign-in account given with <c>--account login:password[:totpSecret]</c>.</summary>
public sealed record StubAccount(long Id, string Login, string Password, string? TotpSecret);

/// <summary>What the stand-in serves; parsed from its own command-line switches.</summary>
public sealed class StubOptions
{
    public const string DefaultUrl = "http://localhost:5080";

    /// <summary>Where the launcher's Core library keeps the shipped api.json, from the repository root.</summary>
    public static readonly string ShippedApiJson = Path.Combine("001_VelvaLin", "src", "VelvaLin.Core", "api.json");

    public List<StubAccount> Accounts { get; } = new();
    public string? ClientDirectory { get; private set; }
    public string? LauncherExe { get; private set; }
    public string? LauncherVersion { get; private set; }
    public string? ClientVersion { get; private set; }
    public string? ApiJsonPath { get; private set; }
    public string ContentPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "content.json");
    public string InboxDirectory { get; private set; } =
        Path.Combine(Path.GetTempPath(), "VelvaLin.Stubs", "received");
    public string LoginServerHost { get; private set; } = "localhost";
    public int LoginServerPort { get; private set; } = 2106;

    /// <summary>The switches not meant for the stand-in (e.g. <c>--urls</c>) go on to ASP.NET Core.</summary>
    public List<string> HostArgs { get; } = new();

    public const string Usage =
        "VelvaLin.Stubs: stand-in for the game's servers.\n" +
        "  --account login:password[:totpSecret]   sign-in account (repeatable; TOTP secret in Base32)\n" +
        "  --client DIR                            client folder served by the mirror under /mirror/\n" +
        "  --client-version TEXT                   'version' written into manifest.json (optional)\n" +
        "  --launcher EXE --launcher-version X.Y.Z launcher exe served as /mirror/launcher/VelvaLin.exe\n" +
        "  --api-json PATH                         api.json holding the SigningKey (default: the shipped one)\n" +
        "  --content PATH                          launcher content JSON (default: content.json beside the app)\n" +
        "  --inbox DIR                             where reports, events and support requests are written\n" +
        "  --login-server host:port                game login server named in login tokens (default localhost:2106)\n" +
        "  --urls URL                              listening address (default " + DefaultUrl + ")";

    public static StubOptions Parse(string[] args)
    {
        var options = new StubOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            string Value() => i + 1 < args.Length
                ? args[++i]
                : throw new ArgumentException($"{arg} needs a value");
            switch (arg)
            {
                case "--account":
                    options.Accounts.Add(ParseAccount(Value(), options.Accounts.Count + 1));
                    break;
                case "--client":
                    options.ClientDirectory = Path.GetFullPath(Value());
                    break;
                case "--client-version":
                    options.ClientVersion = Value();
                    break;
                case "--launcher":
                    options.LauncherExe = Path.GetFullPath(Value());
                    break;
                case "--launcher-version":
                    var version = Value();
                    if (!Version.TryParse(version, out _))
                        throw new ArgumentException($"--launcher-version: '{version}' is not a version like 1.2.3");
                    options.LauncherVersion = version;
                    break;
                case "--api-json":
                    options.ApiJsonPath = Path.GetFullPath(Value());
                    break;
                case "--content":
                    options.ContentPath = Path.GetFullPath(Value());
                    break;
                case "--inbox":
                    options.InboxDirectory = Path.GetFullPath(Value());
                    break;
                case "--login-server":
                    var server = Value();
                    var colon = server.LastIndexOf(':');
                    if (colon <= 0 || !int.TryParse(server[(colon + 1)..], out var port) || port is <= 0 or > 65535)
                        throw new ArgumentException($"--login-server: '{server}' is not host:port");
                    options.LoginServerHost = server[..colon];
                    options.LoginServerPort = port;
                    break;
                default:
                    options.HostArgs.Add(arg);
                    break;
            }
        }

        if (options.Accounts.GroupBy(a => a.Login, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
            throw new ArgumentException("--account: the same login is given twice");
        if ((options.LauncherExe is null) != (options.LauncherVersion is null))
            throw new ArgumentException("--launcher and --launcher-version go together");
        if (options.LauncherExe is not null && !File.Exists(options.LauncherExe))
            throw new ArgumentException($"--launcher: no file {options.LauncherExe}");
        if (options.ClientDirectory is not null && !Directory.Exists(options.ClientDirectory))
            throw new ArgumentException($"--client: no folder {options.ClientDirectory}");
        options.ApiJsonPath ??= FindShippedApiJson();
        return options;
    }

    private static StubAccount ParseAccount(string value, long id)
    {
        var parts = value.Split(':');
        if (parts.Length is < 2 or > 3 || parts[0].Length == 0 || parts[1].Length == 0)
            throw new ArgumentException($"--account: '{value}' is not login:password[:totpSecret]");
        var secret = parts.Length == 3 && parts[2].Length > 0 ? parts[2] : null;
        if (secret is not null)
        {
            try { OtpNet.Base32Encoding.ToBytes(secret); }
            catch (Exception) { throw new ArgumentException($"--account {parts[0]}: the TOTP secret is not Base32"); }
        }
        return new StubAccount(id, parts[0], parts[1], secret);
    }

    // The shipped api.json lies in the repository: look for the repository root (the folder with
    // VelvaLin.sln) upwards from the working folder and from the app.
    private static string? FindShippedApiJson()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                if (File.Exists(Path.Combine(dir.FullName, "VelvaLin.sln")))
                    return Path.Combine(dir.FullName, ShippedApiJson);
            }
        }
        return null;
    }
}
