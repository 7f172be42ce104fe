/*
 * Immutable news entry with localized category, title and body paragraphs; the patch-note flag,
 * link and image URL are optional.
 */
using System;
using System.Collections.Generic;

namespace VelvaLin.Shell.Models;

public sealed record NewsItem(
    string Id,
    string Image,
    DateOnly Date,
    LocalizedText Category,
    LocalizedText Title,
    IReadOnlyList<LocalizedText> Body,
    bool IsPatchNote = false,
    LocalizedText? Link = null,
    string? ImageUrl = null);
