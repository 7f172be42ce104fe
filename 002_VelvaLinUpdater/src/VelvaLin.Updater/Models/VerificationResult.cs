using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvaLin.Updater.Models;

/// <summary>Файл, считанный с рабочей копии.</summary>
public sealed record InstalledFile(
    string FullPath,
    long Size,
    DateTime LastWriteTimeUtc,
    string? Hash);

/// <summary>Результат проверки файла.</summary>
public sealed record FileMismatch(
    ManifestFile File,
    MismatchReason Reason,
    string? Detail = null);

/// <summary>Итог проверки файлов клиента.</summary>
public sealed record VerificationReport
{
    public required VerifyMode Mode { get; init; }
    public required int FilesChecked { get; init; }
    public required int FilesHashed { get; init; }
    public required IReadOnlyList<FileMismatch> Mismatches { get; init; }
    public long BytesHashed { get; init; }
    public int Parallelism { get; init; }
    public TimeSpan Elapsed { get; init; }

    /// <summary>Возвращает <see langword="true"/>, когда все файлы совпадают с манифестом.</summary>
    public bool IsClean => Mismatches.Count == 0;

    /// <summary>Суммарный размер файлов, которые нужно скачать.</summary>
    public long BytesToDownload => Mismatches.Sum(m => m.File.Size);
}

/// <summary>Прогресс проверки файлов клиента.</summary>
public sealed record VerifyProgress(
    int FilesChecked,
    int FilesTotal,
    long BytesChecked,
    long BytesTotal,
    string? CurrentFile);
