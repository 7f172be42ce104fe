/*
 * Checks connectivity, builds a support report and opens the support chat with a prefilled
 * message. ContactSupportAsync drives the flow: it runs DiagnoseAsync when no result is passed in,
 * then builds a report with system info and a redacted log tail and sends it through the reporter.
 * If delivery fails, the report is queued in an outbox folder and written as a sealed file. The
 * chat text is then composed and the chat link opened. FlushOutboxAsync resends the queue later.
 * The injected callbacks are read at the moment a report is built, not when the service is
 * constructed.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Diag = VelvaLin.Updater.Diagnostics;
using VelvaLin.Shell.Localization;
using VelvaLin.Core.Services;
using VelvaLin.Core.Services.Reports;
using Serilog;

namespace VelvaLin.Shell.Services;

/// <summary>Диагностика и отправка отчёта в поддержку: собрать, отправить, не потерять.</summary>
public sealed class SupportService
{
    /// <summary>Причина обращения: нет связи.</summary>
    public const string ReasonNoConnection = "no_connection";
    /// <summary>Причина обращения: не удалась загрузка.</summary>
    public const string ReasonDownloadFailed = "download_failed";

    /// <summary>Предел длины текста для чата поддержки.</summary>
    internal const int MaxChatText = 1400;
    /// <summary>
    /// 96 KiB, which is 98,304 bytes, read from the end of the newest launcher log.
    /// </summary>
    private const int LogTailBytes = 96 * 1024;

    private readonly ILauncherReporter _reporter;
    private readonly ExternalLinks _links;
    /// <summary>
    /// Called on each report, so the install id, game path and running flag reflect the current
    /// state.
    /// </summary>
    private readonly Func<string?> _installId;
    private readonly Func<string?> _gamePath;
    private readonly Func<bool> _gameRunning;
    private readonly Diag.ConnectionDiagnostics _diagnostics = new();

    public SupportService(ILauncherReporter reporter, ExternalLinks links,
        Func<string?> installId, Func<string?> gamePath, Func<bool> gameRunning)
    {
        _reporter = reporter;
        _links = links;
        _installId = installId;
        _gamePath = gamePath;
        _gameRunning = gameRunning;
    }

    private static string LauncherVersion =>
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0)).ToString(3);

    /// <summary>
    /// Written by SaveToOutbox and drained by FlushOutboxAsync.
    /// </summary>
    private static string OutboxDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "VelvaLin", "support-outbox");

    // -------------------- диагностика --------------------

    /// <summary>Цели: зеркала обновлений (адрес манифеста), Argus (/api/ping), хост чата
    /// поддержки и ориентиры.</summary>
    public IReadOnlyList<Diag.DiagnosticTarget> BuildTargets()
    {
        // Targets are added in a fixed order: mirrors first, then Argus endpoints, then the
        // support host, then the reference targets.
        var targets = new List<Diag.DiagnosticTarget>();
        try
        {
            // Leading slashes are stripped so the manifest path resolves under the mirror's own
            // path. A leading "/" would make Uri resolution replace the mirror path with the host
            // root.
            var suffix = AppServices.Updater.Options.ManifestUrl?.Trim().TrimStart('/') ?? string.Empty;
            foreach (var mirror in AppServices.Updater.GetOrderedMirrors())
            {
                // The trailing slash keeps the mirror's last path segment when combining. Without
                // it, ".../upd" plus "manifest.json" would resolve to ".../manifest.json".
                var root = new Uri(mirror.BaseUri.AbsoluteUri.TrimEnd('/') + "/");
                // If the suffix is empty or not a valid relative URI, the mirror root is probed
                // instead.
                var deep = suffix.Length > 0 && Uri.TryCreate(suffix, UriKind.Relative, out var rel)
                    ? new Uri(root, rel) : root;
                targets.Add(new Diag.DiagnosticTarget(mirror.Name, Diag.TargetKind.Mirror, deep, 262_144));
            }
        }
        catch (Exception ex)
        {
            // Без зеркал диагностика всё равно отработает по Argus и ориентирам.
            Log.Warning(ex, "Диагностика: зеркала не получены");
        }

        // Each configured reports endpoint is probed at its ping path. Endpoints that do not form
        // an absolute URI are skipped.
        foreach (var endpoint in ReportsOptions.Load().Endpoints)
        {
            // Целимся в /api/ping, а не в корень.
            if (Uri.TryCreate(endpoint.TrimEnd('/') + "/api/ping", UriKind.Absolute, out var uri))
                targets.Add(new Diag.DiagnosticTarget("Argus " + uri.Host, Diag.TargetKind.Argus,
                    uri, 4096));
        }

        if (Uri.TryCreate(_links.Get("supportChat"), UriKind.Absolute, out var chat))
        {
            // Корень хоста, а не полный адрес чата: в ссылке могут быть параметры, которым
            // в логе делать нечего.
            targets.Add(new Diag.DiagnosticTarget("Support " + chat.Host, Diag.TargetKind.Support,
                new Uri(chat.GetLeftPart(UriPartial.Authority) + "/"), 4096));
        }
        targets.AddRange(Diag.ConnectionDiagnostics.ReferenceTargets);
        return targets;
    }

    /// <summary>Результат или null — если сама диагностика не смогла бежать.</summary>
    public async Task<Diag.DiagnosticResult?> DiagnoseAsync(CancellationToken ct = default)
    {
        try
        {
            var targets = BuildTargets();
            // Any failure other than cancellation yields null. Cancellation propagates to the
            // caller.
            var result = await _diagnostics.RunAsync(targets, ct);
            // Each check is logged either as "ok" or as its failed stage followed by its error.
            Log.Information("Диагностика соединения: {Verdict} ({Stage}), {Ms} мс; {Checks}",
                result.Verdict, result.BlockStage, result.DurationMs,
                string.Join("; ", result.Checks.Select(c => c.Target.Name + ": " +
                    (c.Ok ? "ok" : c.FailedAt + " " + c.Error))));
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Диагностика соединения не удалась");
            return null;
        }
    }

    /// <summary>
    /// A null result gives the "unknown" hint. ClockWrong shows the skew in minutes without sign,
    /// so -180 seconds gives "3", and a missing skew counts as 0. Every other verdict uses
    /// "sup_hint_" plus its snake_case name.
    /// </summary>
    public static string PlayerHint(Diag.DiagnosticResult? result) =>
        result is null ? Loc.Instance.Get("sup_hint_unknown")
            : result.Verdict == Diag.ConnectionVerdict.ClockWrong
                ? Loc.Instance.Format("sup_hint_clock",
                    ("m", Math.Abs(result.ClockSkewSeconds.GetValueOrDefault() / 60).ToString()))
            : Loc.Instance.Get("sup_hint_" + Key(result.Verdict));

    /// <summary>Текст для чата поддержки: причина, итог проверки, версии, пометки об отчёте.</summary>
    public static string ChatText(string reason, Diag.DiagnosticResult? result, string? code,
        string? noCodeKey = null, string? fileName = null)
    {
        var sb = new StringBuilder();
        // Any reason other than download_failed gets the connection wording.
        sb.Append(Loc.Instance.Get(reason == ReasonDownloadFailed
            ? "sup_chat_download" : "sup_chat_connection"));
        if (result != null)
        {
            sb.Append("\n\n").Append(Loc.Instance.Get("sup_chat_check")).Append(' ')
                .Append(PlayerHint(result));
            // Checks of the support host itself are left out of the chat text.
            foreach (var check in result.Checks.Where(c => c.Target.Kind != Diag.TargetKind.Support))
                sb.Append("\n• ").Append(check.Target.Name).Append(": ").Append(CheckText(check));
        }
        sb.Append("\n\n").Append(Loc.Instance.Format("sup_chat_footer",
            ("v", LauncherVersion), ("os", Environment.OSVersion.Version.ToString())));
        // A note explaining why no report code is given.
        if (noCodeKey != null)
            sb.Append('\n').Append(Loc.Instance.Get(noCodeKey));
        if (fileName != null)
            sb.Append("\n\n").Append(Loc.Instance.Format("sup_chat_file", ("file", fileName)));
        var text = sb.ToString();
        // Over-long text keeps its first 1399 characters plus an ellipsis, so the result is
        // exactly 1400 characters.
        return text.Length > MaxChatText ? text.Substring(0, MaxChatText - 1) + "…" : text;
    }

    internal static string CheckText(Diag.TargetCheck c)
    {
        // Suspicious DNS takes precedence over the failed stage. It shows the first resolved
        // address, or "?" if there is none.
        if (c.SuspiciousDns)
            return Loc.Instance.Format("sup_check_dnsFake",
                ("a", c.Addresses.Count > 0 ? c.Addresses[0] : "?"));
        // The TLS key takes its suffix from ErrorKind, using "other" when that is null. Stalled
        // reports whole KiB, so 5000 bytes shows 4. With no failed-stage match, a status of 400 or
        // above shows the status; anything else gets the generic HTTP text.
        return c.FailedAt switch
        {
            Diag.FailedStage.None => Loc.Instance.Get("sup_check_ok"),
            Diag.FailedStage.Dns => Loc.Instance.Get("sup_check_dns"),
            Diag.FailedStage.Connect => Loc.Instance.Format("sup_check_connect", ("e", c.Error ?? "")),
            Diag.FailedStage.Tls => Loc.Instance.Get("sup_check_tls_" + (c.ErrorKind ?? "other")),
            Diag.FailedStage.Stalled => Loc.Instance.Format("sup_check_stalled",
                ("kb", (c.Bytes / 1024).ToString())),
            _ when c.HttpStatus is int status && status >= 400 =>
                Loc.Instance.Format("sup_check_status", ("s", status.ToString())),
            _ => Loc.Instance.Get("sup_check_http")
        };
    }

    /// <summary>
    /// A verdict named ClockWrong becomes "clock_wrong", so localisation keys must follow
    /// snake_case names.
    /// </summary>
    private static string Key(Diag.ConnectionVerdict v) =>
        JsonNamingPolicy.SnakeCaseLower.ConvertName(v.ToString());

    // -------------------- обращение в поддержку --------------------

    public async Task<SupportOutcome> ContactSupportAsync(string reason, Diag.DiagnosticResult? result)
    {
        string? code = null;
        string? filePath = null;
        // This note stays if diagnosis yields null, the install id is missing or building the
        // report throws.
        string? noCodeKey = "sup_chat_noReport";
        try
        {
            // Diagnosis runs only when the caller passed no result, and it may still come back
            // null.
            result ??= await DiagnoseAsync();
            // With reports disabled no report is built, but the chat still opens.
            if (_reporter is NullLauncherReporter)
            {
                Log.Information("Отчёт для поддержки не отправлен: отчёты выключены (api.json)");
                noCodeKey = "sup_chat_reportsOff";
            }
            else if (result != null)
            {
                var installId = _installId();
                // Without an install id nothing is sent.
                if (installId != null)
                {
                    var report = new Diag.SupportReport
                    {
                        ReportId = Guid.NewGuid().ToString(),
                        InstallId = installId,
                        LauncherVersion = LauncherVersion,
                        Kind = "manual",
                        Reason = reason,
                        CreatedAt = DateTimeOffset.UtcNow,
                        Diagnostic = result,
                        System = SystemInfo(),
                        Log = LogTail(),
                        Code = Diag.SupportReportFile.NewCode(),
                    };
                    var body = report.ToJsonBytes();
                    var sent = await _reporter.SendSupportAsync(body);
                    // The code is the server's code if it returned one. Otherwise it is the local
                    // code when delivery failed, and null when delivery succeeded without a code.
                    // A delivered report with no code therefore gets the "rejected" note.
                    code = sent.Code ?? (sent.Delivered ? null : report.Code);
                    noCodeKey = code == null ? "sup_chat_rejected" : null;
                    // When undelivered, the report is both queued and sealed to a file. The note
                    // is cleared only if the file was written.
                    if (!sent.Delivered)
                    {
                        SaveToOutbox(report.ReportId, body);
                        filePath = SaveEncryptedFile(report.Code, body);
                        noCodeKey = filePath == null ? "sup_chat_noCode" : null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure above still falls through to opening the chat with whatever was
            // gathered.
            Log.Warning(ex, "Отчёт для поддержки не собран");
        }

        var text = ChatText(reason, result, code, noCodeKey,
            filePath == null ? null : Path.GetFileName(filePath));
        // The chat opens even when no report exists.
        if (!OpenChat(text, code))
            Log.Warning("Чат поддержки не открылся (нет адреса supportChat в links.json?)");
        // Explorer is opened only when a sealed file was written.
        if (filePath != null) ShowInExplorer(filePath);
        return new SupportOutcome(code, filePath);
    }

    /// <summary>Файл .loereport для чата поддержки. Без ключа в api.json файл не пишется.</summary>
    private static string? SaveEncryptedFile(string code, byte[] body)
    {
        try
        {
            // Both a key id and a public key are required. A public key that is not valid Base64
            // throws, which the catch turns into null.
            var sealKey = ReportsOptions.Load().ReportKey;
            if (sealKey == null || string.IsNullOrWhiteSpace(sealKey.Id)
                || string.IsNullOrWhiteSpace(sealKey.PublicKey))
            {
                Log.Information("Файл отчёта не сохранён: в api.json нет ReportKey");
                return null;
            }
            var text = Diag.SupportReportFile.Seal(code, sealKey.Id,
                Convert.FromBase64String(sealKey.PublicKey), body);
            // Рабочий стол, не профиль: файл должен лежать на виду; %APPDATA% — запасной вариант.
            var directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // If there is no usable desktop folder, the file goes to the VelvaLin folder under
            // roaming AppData.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                directory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "VelvaLin");
            // The file is named after the report code, and an existing file with that name is
            // overwritten.
            var path = Path.Combine(directory, code + ".loereport");
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Log.Information("Нет связи с Argus — отчёт {Code} сохранён файлом {Path}", code, RedactUser(path));
            return path;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Файл отчёта для поддержки не сохранён");
            return null;
        }
    }

    private static void ShowInExplorer(string path)
    {
        try
        {
            var explorer = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            // The /select switch highlights the file, and the quotes keep paths with spaces
            // intact.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(explorer,
                    "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Проводник с файлом отчёта не открылся");
        }
    }

    /// <summary>Адрес чата с текстом обращения и, если есть, кодом отчёта.</summary>
    public string? ChatUrl(string text, string? code)
    {
        var template = _links.Get("supportChat");
        // Null here makes OpenChat fall back to the "support" link.
        if (template is null) return null;
        var url = new StringBuilder(template);
        // Uses '&' when the template already has a query. The text and code are escaped as data.
        url.Append(template.Contains('?') ? '&' : '?').Append("text=").Append(Uri.EscapeDataString(text));
        if (code != null)
            url.Append("&ref=").Append(Uri.EscapeDataString(code));
        return url.ToString();
    }

    private bool OpenChat(string text, string? code)
    {
        if (ChatUrl(text, code) is not { } url)
            return _links.Open("support");
        return ExternalLinks.OpenUrl(url);
    }

    private VelvaLin.Updater.Diagnostics.SupportSystemInfo SystemInfo()
    {
        // GameDirOk stays null when no path is set, and an exception records its type name. Free
        // space is taken from the drive root of the full path.
        var gamePath = _gamePath();
        bool? dirOk = null;
        string? dirError = null;
        long? free = null;
        if (!string.IsNullOrWhiteSpace(gamePath))
        {
            try
            {
                dirOk = Directory.Exists(gamePath);
                if (dirOk == false) dirError = "not found";
                var root = Path.GetPathRoot(Path.GetFullPath(gamePath));
                if (root != null) free = new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception ex) { dirOk = false; dirError = ex.GetType().Name; }
        }
        var running = false;
        // A callback that throws is treated as the game not running.
        try { running = _gameRunning(); } catch { }
        return new VelvaLin.Updater.Diagnostics.SupportSystemInfo
        {
            Os = $"Windows {Environment.OSVersion.Version}",
            GameDir = gamePath is null ? null : RedactUser(gamePath),
            GameDirOk = dirOk, GameDirError = dirError, DiskFree = free, GameRunning = running,
        };
    }

    /// <summary>Хвост свежего журнала лаунчера для отчёта, без имени пользователя.</summary>
    internal static string? LogTail()
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "VelvaLin", "logs");
            // The most recently written file matching launcher-*.log is used. A missing log folder
            // throws, which yields null.
            var file = new DirectoryInfo(logDir).GetFiles("launcher-*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (file is null) return null;
            // Активный журнал держит открытым Serilog — нужны свои FileShare.
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // For a 200,000-byte log the offset is 101,696. Shorter files are read whole from
            // offset 0.
            var offset = Math.Max(0L, stream.Length - LogTailBytes);
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var tail = reader.ReadToEnd();
            // Хвост режем по границе строки: после Seek он начинается посреди записи журнала.
            if (offset > 0)
            {
                var newline = tail.IndexOf('\n');
                // Dropping everything up to the first newline also discards a UTF-8 sequence cut
                // by the seek.
                if (newline >= 0) tail = tail[(newline + 1)..];
            }
            return RedactUser(tail);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Хвост лога для поддержки не прочитан");
            return null;
        }
    }

    /// <summary>
    /// The full profile path is replaced first, then any "\name\" segment elsewhere. A profile path
    /// of three characters or fewer is not replaced, and user names of two characters or fewer are
    /// not redacted.
    /// </summary>
    internal static string RedactUser(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length > 3)
            text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        var user = Environment.UserName;
        if (user.Length <= 2) return text;
        return text.Replace("\\" + user + "\\", "\\%USERNAME%\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>На диск, если отчёт не ушёл: уйдёт при следующем запуске.</summary>
    private static void SaveToOutbox(string reportId, byte[] body)
    {
        try
        {
            Directory.CreateDirectory(OutboxDirectory);
            // The file is named by report id. FlushOutboxAsync sends it as the raw body.
            File.WriteAllBytes(Path.Combine(OutboxDirectory, reportId + ".json"), body);
            Log.Information("Отчёт для поддержки {Id} не отправлен — уйдёт при следующем запуске", reportId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Отчёт для поддержки не сохранён");
        }
    }

    /// <summary>Попытка отправить скопленное; на первом неудачном отчёте останавливается.</summary>
    public async Task FlushOutboxAsync()
    {
        try
        {
            if (!Directory.Exists(OutboxDirectory)) return;
            // Files are sent in the order the folder returns them. Each delivered file is deleted.
            // The first undelivered one stops the loop, leaving it and the rest for the next run,
            // and an exception also stops it.
            foreach (var file in Directory.GetFiles(OutboxDirectory, "*.json"))
            {
                var body = await File.ReadAllBytesAsync(file);
                var sent = await _reporter.SendSupportAsync(body);
                if (!sent.Delivered) return;
                File.Delete(file);
                Log.Information("Отчёт для поддержки из очереди отправлен: {Code}",
                    sent.Code ?? "без кода");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Очередь отчётов для поддержки не отправлена");
        }
    }

    public sealed record SupportOutcome(string? Code, string? FilePath)
    {
        /// <summary>
        /// When a file was written, the file text is shown with the code, or an empty string if
        /// there is none. Otherwise the text depends on whether a code exists.
        /// </summary>
        public string PlayerText => FilePath == null
            ? Code == null
                ? Loc.Instance.Get("sup_sent_noCode")
                : Loc.Instance.Format("sup_sent", ("code", Code))
            : Loc.Instance.Format("sup_sent_file",
                ("code", Code ?? ""), ("file", Path.GetFileName(FilePath)));
    }
}
