using System.Collections;
using System.Globalization;
using System.Resources;

namespace PublishingERP.Presentation;

/// <summary>
/// The program's language at runtime, and the strings of both languages.
/// Numbers and money, which are language-independent, are never routed through here.
/// The two resource files hold a translation for the same keys.
/// </summary>
public static class Texts
{
    public const string Arabic = "ar";
    public const string English = "en";

    private static readonly ResourceManager Resources =
        new("PublishingERP.Presentation.Texts", typeof(Texts).Assembly);

    private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo(English);

    private static string _language = Arabic;

    // A language set by Use for the current thread, ahead of the program's language.
    [ThreadStatic]
    private static string? _scoped;
    /// <summary>
    /// A scoped language set by Use on this thread wins over the program-wide one, so other threads
    /// keep their own language.
    /// </summary>
    public static string Language => _scoped ?? _language;
    public static bool IsRightToLeft => Language == Arabic;

    /// <summary>
    /// Any value other than English falls back to Arabic, so Language only ever holds one of the
    /// two constants.
    /// </summary>
    public static void SetLanguage(string language) =>
        _language = language == English ? English : Arabic;

    /// <summary>
    /// The language these strings are rendered in, until the returned object is disposed.
    /// </summary>
    public static IDisposable Use(string language)
    {
        // The previous scoped value is kept so nested Use calls unwind in order; disposing
        // restores the outer scope, not the program language.
        var previous = _scoped;
        _scoped = language == English ? English : Arabic;
        return new Restore(() => _scoped = previous);
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        private Action? _undo = undo;
        public void Dispose()
        {
            // Clearing the action makes a second Dispose a no-op, so a double dispose cannot
            // restore a stale value.
            _undo?.Invoke();
            _undo = null;
        }
    }

    /// <summary>
    /// Arabic is read from the invariant culture, so the Arabic strings live in the neutral
    /// resources and English is the satellite.
    /// </summary>
    private static CultureInfo Culture => Language == English ? EnglishCulture : CultureInfo.InvariantCulture;

    /// <summary>
    /// A missing key shows as ⟦key⟧ on screen instead of throwing, so gaps stay visible.
    /// </summary>
    public static string Get(string key) =>
        Resources.GetString(key, Culture) ?? $"⟦{key}⟧";

    /// <summary>
    /// A key in a specific language, whatever the program's is now.
    /// </summary>
    public static string In(string language, string key) =>
        Resources.GetString(key, language == English ? EnglishCulture : CultureInfo.InvariantCulture)
        ?? $"⟦{key}⟧";

    /// <summary>
    /// Arguments are formatted with the invariant culture, so numbers inside messages keep a dot
    /// separator in both languages.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key), args);

    /// <summary>The language's own list separator.</summary>
    public static string ListSeparator => Get("List.Separator");

    /// <summary>Whether a key has a text in the neutral resources.</summary>
    public static bool Has(string key) => Resources.GetString(key, CultureInfo.InvariantCulture) is not null;

    /// <summary>
    /// Whether the language itself holds the key; for English without falling back to the neutral resources.
    /// </summary>
    public static bool HasOwn(string language, string key) =>
        language == English
            ? Resources.GetResourceSet(EnglishCulture, true, false)?.GetString(key) is not null
            : Has(key);

    /// <summary>
    /// Every key the language's own resource set holds, in ordinal order.
    /// Keys only: callers resolve each key with Get.
    /// </summary>
    public static IReadOnlyList<string> Keys(string language)
    {
        // tryParents is false, so English lists only its own keys, not those inherited from the
        // neutral set.
        var set = Resources.GetResourceSet(language == English ? EnglishCulture : CultureInfo.InvariantCulture,
            createIfNotExists: true, tryParents: false);
        return set is null
            ? Array.Empty<string>()
            : set.Cast<DictionaryEntry>().Select(e => (string)e.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
    }
}
