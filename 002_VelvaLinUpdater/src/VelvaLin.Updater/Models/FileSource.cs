namespace VelvaLin.Updater.Models;

/// <summary>One address a file can be downloaded from, with the mirror it belongs to, if any.</summary>
public sealed record FileSource(Uri Uri, MirrorEndpoint? Mirror);
