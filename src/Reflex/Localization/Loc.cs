/*
 * Holds the active string table, loaded from embedded JSON resources, and answers lookups with
 * fallback first to English and then to the key itself. Use picks the language, swaps the table,
 * and then notifies XAML bindings through LocSource and other listeners through Changed. The
 * plural, date and culture helpers branch on Current.
 */
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace Reflex.Localization;

public sealed record LanguageInfo(string Id, string Code, string NativeName, string EnglishName);

public static partial class Loc
{
    public const string Automatic = "auto";

    // The one language every string already exists in.
    public static readonly IReadOnlyList<LanguageInfo> Languages =
    [
        new("en", "EN", "English", "English"),
    ];

    /// <summary>
    /// Loaded once, when the type is initialized; it serves both as the default table and as the
    /// fallback for every lookup.
    /// </summary>
    private static readonly Dictionary<string, string> English = LoadFile("en");
    private static Dictionary<string, string> _current = English;
    /// <summary>
    /// Lets the first Use call always apply and raise events, even when it picks the default "en".
    /// </summary>
    private static bool _started;

    public static event Action? Changed;

    public static LocSource Source { get; } = new();

    public static string Setting { get; private set; } = Automatic;

    public static string Current { get; private set; } = "en";

    /// <summary>
    /// Can return ids that are missing from Languages; Use then falls back to "en".
    /// </summary>
    public static string WindowsLanguage => CultureInfo.InstalledUICulture.TwoLetterISOLanguageName switch
    {
        "es" => "es",
        "pt" => "pt-BR",
        "ru" => "ru",
        _ => "en",
    };

    public static LanguageInfo Info(string id)
    {
        return Languages.FirstOrDefault(l => l.Id == id) ?? Languages[0];
    }

    /// <summary>
    /// Use(null) stores Setting "auto"; if WindowsLanguage gives "ru", which is not listed, it
    /// loads "en". Use("ru") also loads "en" but stores Setting as "en". Setting is updated even
    /// when the language stays the same.
    /// </summary>
    public static void Use(string? setting)
    {
        setting = string.IsNullOrWhiteSpace(setting) ? Automatic : setting;
        string id = setting == Automatic ? WindowsLanguage : setting;
        if (Languages.All(l => l.Id != id))
        {
            id = "en";
            if (setting != Automatic)
                setting = "en";
        }

        Setting = setting;
        if (id == Current && _started)
            return;

        _started = true;
        Current = id;
        // The table is swapped before Refresh and Changed, so handlers already read the new
        // strings.
        _current = id == "en" ? English : LoadFile(id);
        Source.Refresh();
        Changed?.Invoke();
    }

    public static string T(string key)
    {
        // A missing key is looked up in English next; when both tables lack it, the key itself is
        // returned.
        return _current.TryGetValue(key, out var text) || English.TryGetValue(key, out text) ? text : key;
    }

    public static string Look(string kind, string? id, string name)
    {
        // In English the given name is always kept; a null id or a missing key also falls back to
        // it.
        return Current != "en" && id != null && _current.TryGetValue($"look.{kind}.{id}", out var text) ? text : name;
    }

    public static string En(string key)
    {
        return English.TryGetValue(key, out var text) ? text : key;
    }

    public static string F(string key, params (string Name, object? Value)[] values)
    {
        // Each {name} placeholder is replaced with its value formatted in the current culture; a
        // null value becomes empty, and unmatched placeholders stay as they are.
        string text = T(key);
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture) ?? "");
        return text;
    }

    public static string P(string key, long n, params (string Name, object? Value)[] values)
    {
        return PN(key, n, n.ToString("N0", CultureInfo.CurrentCulture), values);
    }

    public static string PN(string key, long n, string shown, params (string Name, object? Value)[] values)
    {
        // Forms are split on '|' and the index is clamped, so a key with one form serves every
        // count; in English, n=1 takes form 0 and n=0 or 5 takes form 1.
        string[] forms = T(key).Split('|');
        string text = forms[Math.Min(PluralIndex(n), forms.Length - 1)].Replace("{n}", shown);
        foreach (var (name, value) in values)
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture) ?? "");
        return text;
    }

    /// <summary>
    /// Russian: 1, 21 and 101 give 0; 2-4 and 22-24 give 1; 5-20, 25 and 111 give 2. Every other
    /// language: 1 gives 0 and anything else gives 1.
    /// </summary>
    private static int PluralIndex(long n)
    {
        n = Math.Abs(n);
        if (Current != "ru")
            return n == 1 ? 0 : 1;

        long lastDigit = n % 10;
        long lastTwo = n % 100;
        if (lastDigit == 1 && lastTwo != 11)
            return 0;
        if (lastDigit is >= 2 and <= 4 && (lastTwo < 12 || lastTwo > 14))
            return 1;
        return 2;
    }

    public static CultureInfo Culture => Current switch
    {
        "es" => CultureInfo.GetCultureInfo("es-419"),
        "pt-BR" => CultureInfo.GetCultureInfo("pt-BR"),
        "ru" => CultureInfo.GetCultureInfo("ru-RU"),
        _ => CultureInfo.GetCultureInfo("en-US"),
    };

    public static string Day(DateTime date)
    {
        return date.ToString(Current == "en" ? "MMM d" : "d MMM", Culture);
    }

    public static string FullDate(DateTime date)
    {
        return date.ToString(Current == "en" ? "MMM d, yyyy" : "d MMM yyyy", Culture);
    }

    public static string LongDate(DateTime date)
    {
        string format = Current switch
        {
            "en" => "MMMM d, yyyy",
            "ru" => "d MMMM yyyy",
            _ => "d 'de' MMMM 'de' yyyy",
        };
        return date.ToString(format, Culture);
    }

    public static string WeekdayDay(DateTime date)
    {
        return date.ToString(Current == "en" ? "ddd MMM d" : "ddd d MMM", Culture);
    }

    public static string ShortWeekday(DateTime date)
    {
        // A trailing dot is trimmed and the name is cut to at most two characters.
        string name = date.ToString("ddd", Culture).TrimEnd('.');
        return name.Length <= 2 ? name : name.Substring(0, 2);
    }

    /// <summary>
    /// A missing resource or bad JSON yields an empty table. Null or empty values are dropped, so T
    /// falls back to English for those keys.
    /// </summary>
    private static Dictionary<string, string> LoadFile(string id)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Reflex.lang.{id}.json");
            if (stream is null)
                return new Dictionary<string, string>();

            var raw = JsonSerializer.Deserialize<Dictionary<string, string?>>(stream) ?? new Dictionary<string, string?>();
            var table = new Dictionary<string, string>(raw.Count);
            foreach (var (key, value) in raw)
            {
                if (!string.IsNullOrEmpty(value))
                    table[key] = Unescape(value);
            }
            return table;
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }

    private static string Unescape(string text)
    {
        if (!text.Contains('\\'))
            return text;
        return text.Replace("\\n", "\n").Replace("\\t", "\t");
    }
}

/// <summary>
/// Raising "Item[]" makes WPF re-read every indexer binding on this object at once.
/// </summary>
public sealed class LocSource : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Loc.T(key);

    internal void Refresh()
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}
