using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvaLin.Core.Services.Content;

/// <summary>
/// Launcher content manifest: news/patches feed plus per-server metadata
/// (description, stats, tags, art, notice).
/// </summary>
public sealed record LauncherContent
{
    public DateTime? GeneratedAt { get; init; }
    /// <summary>
    /// An absent key keeps this empty list, so readers need no null check unless the JSON holds an
    /// explicit null.
    /// </summary>
    public IReadOnlyList<FeedEntry> Feed { get; init; } = Array.Empty<FeedEntry>();
    public IReadOnlyList<ServerEntry> Servers { get; init; } = Array.Empty<ServerEntry>();
    /// <summary>Version of the bundled UI pages.</summary>
    public string? PagesVersion { get; init; }
    /// <summary>Version of this content file.</summary>
    public string? ContentVersion { get; init; }

    // Per-language text in Russian and English; a missing language falls back
    // to the other one.
    public sealed record Text
    {
        public string? Ru { get; init; }
        public string? En { get; init; }
        /// <summary>
        /// Only an exact, case-sensitive "ru" prefers Russian; every other code, including "RU",
        /// prefers English. Null comes back only when both are missing.
        /// </summary>
        public string? Get(string lang) => lang == "ru" ? Ru ?? En : En ?? Ru;
    }

    public sealed record FeedEntry
    {
        public long Id { get; init; }
        public string Source { get; init; } = "";
        public string Category { get; init; } = "news";
        public Text Title { get; init; } = new();
        public Text Lead { get; init; } = new();
        public string? Image { get; init; }
        public Text Url { get; init; } = new();
        public DateTime PublishedAt { get; init; }
        public bool Pinned { get; init; }
    }

    public sealed record ServerEntry
    {
        public string Id { get; init; } = "";
        /// <summary>
        /// A server with no status in the JSON counts as online.
        /// </summary>
        public string Status { get; init; } = "online";
        /// <summary>Per-server notice.</summary>
        public Text Message { get; init; } = new();
        public ServerInfo? Info { get; init; }
    }

    public sealed record ServerInfo
    {
        public Text Description { get; init; } = new();
        public Lists Stats { get; init; } = new();
        public Lists Tags { get; init; } = new();
        public string? Art { get; init; }
        public string? ArtPosition { get; init; }
    }

    public sealed record Lists
    {
        /// <summary>
        /// Unlike Text, the two lists never fall back to each other.
        /// </summary>
        public IReadOnlyList<string> Ru { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> En { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Snake-case maps names like PagesVersion to "pages_version" and ArtPosition to
    /// "art_position", so renaming a property changes its JSON key. Null members are left out when
    /// writing.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// Small status-only projection of the content manifest: the server list
/// with timestamp/version metadata.
/// </summary>
public sealed record LauncherStatus
{
    public DateTime? GeneratedAt { get; init; }
    public IReadOnlyList<LauncherContent.ServerEntry> Servers { get; init; } = Array.Empty<LauncherContent.ServerEntry>();
    public string? ContentVersion { get; init; }
}
