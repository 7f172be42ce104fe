/*
 * Immutable server record whose description, stats and tags each carry English and Russian text.
 */
using System.Collections.Generic;

namespace VelvaLin.Shell.Models;

public sealed record ServerInfo(
    string Id,
    string Name,
    string ArtImage,
    string ArtPosition,
    LocalizedText Description,
    IReadOnlyList<LocalizedText> Stats,
    IReadOnlyList<LocalizedText> Tags);
