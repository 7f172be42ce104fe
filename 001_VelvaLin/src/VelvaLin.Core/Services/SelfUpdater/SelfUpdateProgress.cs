namespace VelvaLin.Core.Services.SelfUpdater;

/// <summary>
/// Прогресс скачивания нового исполняемого файла: версия и процент
/// (<see langword="null"/> при неизвестном размере).
/// </summary>
public readonly record struct SelfUpdateProgress(Version Version, int? Percent);
