/*
 * Demo content for the shell: a single server entry and a list of news items. Every text field is
 * a LocalizedText pair with the English string first and the Russian second. Both lists are
 * created once by static initializers and exposed as read-only lists, so all callers share the
 * same instances. The news list mixes general items with entries flagged IsPatchNote, and its
 * order is the declaration order, not date order.
 */
using VelvaLin.Shell.Localization;
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Services;

/// <summary>
/// Демо-данные: заглушки серверов и новостей.
/// </summary>
public static class MockData
{
    /// <summary>
    /// The arguments are positional, so their order must match ServerInfo's constructor: an id, a
    /// display name, an image file name, a two-percentage string, a description, and then two lists
    /// of localized lines. The list has exactly one server.
    /// </summary>
    public static IReadOnlyList<ServerInfo> Servers { get; } =
    [
        new(
            "spark",
            "Spark x1",
            "trio-phoenix.jpg",
            "62% 35%",
            new LocalizedText(
                "Honest low-rate, running since 02.06.2023.",
                "Честный лоу-рейт, работает с 02.06.2023."),
            [
                new LocalizedText("x1 rates", "Рейты x1"),
                new LocalizedText("Samurai", "Samurai"),
            ],
            [
                new LocalizedText("No wipes since 2023", "Без вайпов с 2023"),
                new LocalizedText("Max level 99", "Макс. уровень 99"),
                new LocalizedText("1 client per PC", "1 клиент на ПК"),
            ]),
    ];

    /// <summary>
    /// Each item begins with a positional id and then uses named arguments. Body is a list of
    /// paragraphs, two per item for the first three and one for the rest. The first three items
    /// omit IsPatchNote and take that parameter's default. The last four set it to true. A view
    /// that needs the items in date order must sort them itself.
    /// </summary>
    public static IReadOnlyList<NewsItem> News { get; } =
    [
        new(
            "rewards",
            Image: "news-rewards.png",
            Date: new DateOnly(2026, 9, 21),
            Category: new LocalizedText("Event", "Ивент"),
            Title: new LocalizedText("September rewards", "Награды сентября"),
            Body:
            [
                new LocalizedText(
                    "The September gift calendar is open. Log in once a day to claim a reward — the calendar resets on the 1st of next month.",
                    "Календарь подарков на сентябрь открыт. Заходите в игру раз в день и забирайте награду — календарь обнуляется 1 числа следующего месяца."),
                new LocalizedText(
                    "Rewards include L-Coins, Mission Tokens and a cosmetic weapon coupon for players who collect all 30 days. Missed days can not be restored, so claim them on time.",
                    "В наградах L-монеты, жетоны миссий и купон на внешний вид оружия за все 30 дней. Пропущенные дни не восстанавливаются, так что забирайте награды вовремя."),
            ]),

        new(
            "subclass",
            Image: "news-subclass.png",
            Date: new DateOnly(2026, 9, 18),
            Category: new LocalizedText("Feature", "Система"),
            Title: new LocalizedText("Subclass system", "Система саб-классов"),
            Body:
            [
                new LocalizedText(
                    "Path of the Second Soul is live. The subclass system returns the classic L2 feeling: a second class, new skills and a deeper build.",
                    "Path of the Second Soul уже в игре. Система подклассов возвращает то самое чувство L2: второй класс, новые скилы и глубина билда."),
                new LocalizedText(
                    "The legendary chain has 14 steps — epic bosses, rare reagents, a choice of Top A-grade weapon and a final deal with Ladd. The full walkthrough with NPCs, items and drops is in the ZALLAREX wiki.",
                    "Легендарная цепочка — 14 шагов: эпические боссы, редкие реагенты, выбор Top A-оружия и финальная сделка с Ладдом. Полное прохождение с NPC, предметами и дропом — на вики ZALLAREX."),
            ]),

        new(
            "weekly",
            Image: "news-weekly.png",
            Date: new DateOnly(2026, 9, 17),
            Category: new LocalizedText("Update", "Обновление"),
            Title: new LocalizedText("Weekly update", "Еженедельное обновление"),
            Body:
            [
                new LocalizedText(
                    "New synthesis and enchant limits are open, together with 14 Legend Cards and 44 Sweep weapon collections.",
                    "Открыты новые пределы синтеза и заточки, 14 Карт Легенд и 44 коллекции оружия Зачистки."),
                new LocalizedText(
                    "Clan passives now go up to level 7, zones for levels 92–94 are reinforced, and the boss schedule has changed. Check the new respawn times before your next raid.",
                    "Клановые пассивки теперь до 7 уровня, зоны 92–94 уровня усилены, расписание боссов изменилось. Проверьте новые времена респауна перед рейдом."),
            ]),

        new(
            "warlord",
            Image: "hero-duel-red.jpg",
            Date: new DateOnly(2026, 9, 22),
            Category: new LocalizedText("Balance", "Баланс"),
            Title: new LocalizedText("Warlord, Duelist, Knights and Bards: skill fixes", "Полководец, Дуэлист, Рыцари и Барды: исправления умений"),
            Body:
            [
                new LocalizedText(
                    "Skills were checked against their in-game descriptions. Spear Prison now hits 20 targets, Shield Charge and Power Rush deal full damage, Cantabile and Vivace apply to allies only.",
                    "Умения сверены с описаниями в игре. Тюрьма из Копий бьёт по 20 целям, Заряд Щита и Мощный Рывок бьют в полную силу, Кантабиле и Виваче достаются только союзникам."),
            ],
            IsPatchNote: true),

        new(
            "weaver",
            Image: "hero-duel-icefire.jpg",
            Date: new DateOnly(2026, 9, 21),
            Category: new LocalizedText("Balance", "Баланс"),
            Title: new LocalizedText("Element Weaver: buffs, nerfs and fixes", "Дух: усиление, ослабление и исправления умений"),
            Body:
            [
                new LocalizedText(
                    "Fire and ice vulnerabilities swapped as intended, Blossom hits much harder, Sephiroth: Master and Light Influence work as described.",
                    "Уязвимости к огню и льду поменялись местами, как задумано, Цветение бьёт в разы сильнее, Сефирот: Мастер и Влияние Света работают по описанию."),
            ],
            IsPatchNote: true),

        new(
            "templar",
            Image: "banner-server-on.jpg",
            Date: new DateOnly(2026, 9, 20),
            Category: new LocalizedText("Balance", "Баланс"),
            Title: new LocalizedText("Divine Templar: buffs, nerfs and fixes", "Божественный Храмовник: усиление, ослабление и исправления"),
            Body:
            [
                new LocalizedText(
                    "Noble Diadem now gives P. Atk., Light Volley and Divine Guardian were reworked, Lord Knight works again.",
                    "Диадема Дворянина даёт Физ. Атк., Залп Света и Божественный Страж переработаны, Лорд-Рыцарь заработал."),
            ],
            IsPatchNote: true),

        new(
            "warg",
            Image: "card-streamers.jpg",
            Date: new DateOnly(2026, 9, 19),
            Category: new LocalizedText("Balance", "Баланс"),
            Title: new LocalizedText("Warg: buffs, nerfs and fixes", "Варг: усиление, ослабление и исправления"),
            Body:
            [
                new LocalizedText(
                    "Nimble Disarm became a group dash, wolf forms gained fear resistance and constant MP regeneration, Claw Mark and Barghest now work in PvP.",
                    "Ловкое Разоружение стало рывком по группе, облики волка получили сопротивление устрашению и восстановление MP, Метка Когтя и Баргест заработали в PvP."),
            ],
            IsPatchNote: true),
    ];
}
