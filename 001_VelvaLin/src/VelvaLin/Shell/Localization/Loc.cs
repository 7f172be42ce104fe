/*
 * Serves English or Russian UI strings from XAML resource dictionaries through one shared
 * instance. Setting Language notifies bindings, the indexer included, and then fires
 * LanguageChanged. Get loads and caches dictionaries on first use, Format substitutes tokens into
 * its result, and Duration picks unit names from the current language.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace VelvaLin.Shell.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();

    public const string English = "en";
    public const string Russian = "ru";

    private readonly Dictionary<string, ResourceDictionary> _dictionaries =
        new(StringComparer.Ordinal);

    private string _language = English;

    private Loc() { }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public string Language
    {
        get => _language;
        set
        {
            // Any value other than exactly "ru" becomes English, so "de" or null selects "en".
            var normalized = value == Russian ? Russian : English;
            if (normalized == _language) return;
            _language = normalized;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRussian)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            // "Item[]" makes WPF bindings on the indexer re-read every key.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool IsRussian => _language == Russian;

    public CultureInfo Culture => CultureInfo.GetCultureInfo(IsRussian ? "ru-RU" : "en-US");

    public string this[string key] => Get(key);

    public string Get(string key)
    {
        // Falls back from the current language to English and then to the key itself, so a missing
        // string shows its key.
        return TryGet(_language, key) ?? TryGet(English, key) ?? key;
    }

    public string Format(string key, params (string token, string value)[] args)
    {
        var text = Get(key);
        // Replacements run in order, so a value that contains another "{token}" can be replaced by
        // a later pair.
        foreach (var (token, value) in args)
        {
            text = text.Replace("{" + token + "}", value, StringComparison.Ordinal);
        }
        return text;
    }

    public string Duration(TimeSpan t)
    {
        // Rounds to whole seconds with a floor of one. For example, 3725.4 s gives "1 h 2 min"
        // with the seconds dropped, and zero gives "1 s".
        var total = (int)Math.Max(1, Math.Round(t.TotalSeconds));
        var h = total / 3600;
        var m = (total % 3600) / 60;
        var s = total % 60;
        var (unitH, unitM, unitS) = IsRussian
            ? ("ч", "мин", "с")
            : ("h", "min", "s");
        if (h > 0) return $"{h} {unitH} {m} {unitM}";
        return m > 0 ? $"{m} {unitM} {s} {unitS}" : $"{s} {unitS}";
    }

    private string? TryGet(string lang, string key)
    {
        var dict = GetDictionary(lang);
        // A missing dictionary, a missing key or a non-string value all return null so that Get
        // can fall back.
        if (dict?.Contains(key) != true) return null;
        return dict[key] as string;
    }

    private ResourceDictionary? GetDictionary(string lang)
    {
        if (_dictionaries.TryGetValue(lang, out var cached)) return cached;
        ResourceDictionary? dict;
        try
        {
            dict = new ResourceDictionary
            {
                Source = new Uri(
                    $"pack://application:,,,/Shell/Localization/Strings.{lang}.xaml",
                    UriKind.Absolute),
            };
        }
        catch (Exception)
        {
            // В design-time или при сбоях инициализации — fallback на ключи.
            return null;
        }
        // Only successful loads are cached; a failed load returns null above and is tried again on
        // the next lookup.
        _dictionaries[lang] = dict;
        return dict;
    }
}
