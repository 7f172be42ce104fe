/*
 * Turns launcher feed entries into news items and status strings into server statuses. ToNews
 * drops entries whose title is blank in both languages. It uses Both to build bilingual text and
 * the two lookup tables to pick each entry's category label and banner.
 */
using System.Diagnostics.CodeAnalysis;
using VelvaLin.Core;
using VelvaLin.Core.Services.Content;
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Преобразует фид контента в новости и статусы для вкладок: локализованные названия категорий
/// и изображения по умолчанию.
/// </summary>
public static class ContentMapper
{
    /// <summary>
    /// Keys are the feed's category strings. ToNews maps an unknown key to the "news" label.
    /// </summary>
    private static readonly Dictionary<string, LocalizedText> Categories = new()
    {
        ["news"] = new("News", "Новость"),
        ["patch"] = new("Patch notes", "Патчноут"),
        ["event"] = new("Event", "Ивент"),
        ["guide"] = new("Guide", "Гайд"),
        ["forum"] = new("Forum", "Форум"),
    };

    /// <summary>Изображения по умолчанию для категорий фида.</summary>
    private static readonly Dictionary<string, string> FallbackImages = new()
    {
        ["news"] = "news-weekly.png",
        ["patch"] = "news-weekly.png",
        ["event"] = "news-rewards.png",
        ["guide"] = "news-subclass.png",
        ["forum"] = "news-rewards.png",
    };

    public static IReadOnlyList<NewsItem> ToNews(IEnumerable<LauncherContent.FeedEntry> feed) =>
        feed.Where(f => Both(f.Title) != null)
            .Select(f =>
            {
                var id = "feed-" + f.Id;
                var banner = FallbackImages.GetValueOrDefault(f.Category, "news-weekly.png");
                // PublishedAt is read as UTC whatever its Kind, then shifted to local time before
                // taking the date. An entry at 23:30 UTC shows the next day in a UTC+3 zone.
                var date = DateOnly.FromDateTime(DateTime.SpecifyKind(f.PublishedAt, DateTimeKind.Utc).ToLocalTime());
                var category = Categories.GetValueOrDefault(f.Category, Categories["news"]);

                var title = Both(f.Title)!;
                var lead = Both(f.Lead);
                // The body is either empty or holds one paragraph, the lead.
                IReadOnlyList<LocalizedText> body = lead is null ? [] : [lead];

                return new NewsItem(id, banner, date, category, title, body, f.Category == "patch", Both(f.Url), f.Image);
            })
            .ToList();

    /// <summary>
    /// Any other string, including a different casing, maps to Online.
    /// </summary>
    public static ServerStatus ToStatus(string status) => status switch
    {
        "maintenance" => ServerStatus.Maintenance,
        "offline" => ServerStatus.Offline,
        _ => ServerStatus.Online,
    };

    /// <summary>
    /// A blank side is filled from the other. For example, Ru "Гайд" with a blank En gives "Гайд"
    /// in both languages.
    /// </summary>
    public static LocalizedText? Both(LauncherContent.Text? t) =>
        t == null || (string.IsNullOrWhiteSpace(t.Ru) && string.IsNullOrWhiteSpace(t.En))
            ? null
            : new LocalizedText(string.IsNullOrWhiteSpace(t.En) ? t.Ru! : t.En!, string.IsNullOrWhiteSpace(t.Ru) ? t.En! : t.Ru!);
}
