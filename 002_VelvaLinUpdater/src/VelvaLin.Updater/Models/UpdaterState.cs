/*
 * Settable records of the updater's on-disk state: schema version, outcome of the latest
 * verification, time of the last full check, and a summary of unfinished downloads. String
 * properties default to empty rather than null, and the nested records stay null when absent.
 */
using System;

namespace VelvaLin.Updater.Models;

/// <summary>Состояние обновлятора на диске.</summary>
public sealed class UpdaterState
{
    public int SchemaVersion { get; set; } = 1;
    public VerificationRecord? LastVerification { get; set; }
    public DateTime? LastFullCheckUtc { get; set; }
    public InterruptedDownloadRecord? InterruptedDownload { get; set; }
}

/// <summary>Результат последней проверки (не маркер «обновление завершено»).</summary>
public sealed class VerificationRecord
{
    public string ClientDirectory { get; set; } = string.Empty;
    public string ManifestVersion { get; set; } = string.Empty;
    public VerifyMode Mode { get; set; }
    public bool Success { get; set; }
    public int MismatchCount { get; set; }
    public DateTime CompletedAtUtc { get; set; }
}

/// <summary>Незавершённые загрузки файлов - под восстановление в следующий запуск.</summary>
public sealed class InterruptedDownloadRecord
{
    public string ClientDirectory { get; set; } = string.Empty;
    public string ManifestVersion { get; set; } = string.Empty;
    /// <summary>
    /// These are the files and bytes still to download for the client directory and manifest
    /// version above.
    /// </summary>
    public int FilesPending { get; set; }
    public long BytesPending { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
