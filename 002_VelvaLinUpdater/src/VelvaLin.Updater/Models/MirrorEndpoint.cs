namespace VelvaLin.Updater.Models;

/// <summary>A configured mirror: its display name and base address.</summary>
public sealed record MirrorEndpoint(string Name, Uri BaseUri);
