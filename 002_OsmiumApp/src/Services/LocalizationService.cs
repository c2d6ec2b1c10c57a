using System.Globalization;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace Osmium.App.Services;

/// <summary>
/// UI strings from one table per offered language (Strings/en-US.json, Strings/zh-CN.json),
/// embedded in the app assembly. "auto" follows the OS UI culture: zh* gives zh-CN, else en-US.
/// A key missing from the table comes back as the key itself, which callers treat as untranslated.
/// </summary>
public static class LocalizationService
{
    private static Dictionary<string, string> _strings = new(StringComparer.Ordinal);

    public static string ActiveLanguage { get; private set; } = "en-US";

    public static event Action? LanguageChanged;

    /// <summary>Loads the table for the stored language setting ("auto", "zh-CN" or "en-US").</summary>
    public static void Initialize(string? language)
    {
        var resolved = ResolveLanguage(language);
        _strings = LoadTable(resolved);
        ActiveLanguage = resolved;
        LanguageChanged?.Invoke();
    }

    /// <summary>Maps a language setting to one of the offered tables.</summary>
    public static string ResolveLanguage(string? language)
    {
        if (string.Equals(language, "zh-CN", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
        if (string.Equals(language, "en-US", StringComparison.OrdinalIgnoreCase)) return "en-US";
        return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
    }

    public static string GetString(string key) =>
        _strings.TryGetValue(key, out var value) ? value : key;

    /// <summary>Fills the {0}, {1}... placeholders of the key's text with the UI culture.</summary>
    public static string Format(string key, params object?[]? args)
    {
        var text = GetString(key);
        return args is { Length: > 0 } ? string.Format(CultureInfo.CurrentUICulture, text, args) : text;
    }

    /// <summary>Replaces the combo's items: each shows the text of its key and carries its tag.</summary>
    public static void SetComboItems(ComboBox combo, params (string Key, string Tag)[] items)
    {
        combo.Items.Clear();
        foreach (var (key, tag) in items)
            combo.Items.Add(new ComboBoxItem { Content = GetString(key), Tag = tag });
    }

    private static Dictionary<string, string> LoadTable(string language)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream("Osmium.App.Strings." + language + ".json");
        if (stream == null) return new(StringComparer.Ordinal);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new(StringComparer.Ordinal);
    }
}
