using System;

namespace PublishingERP.Presentation;

/// <summary>
/// لغة الطباعة مستقلة عن لغة الشاشة، وتُطبَّق في مجالها فقط ومن ثمَّ تؤول إلى اللغة
/// الحالية خارجه.
/// </summary>
public static class PrintLanguage
{
    /// <summary>
    /// Each thread keeps its own request, so a scope opened on one thread never changes the print
    /// language seen on another.
    /// </summary>
    [ThreadStatic]
    private static string? _requested;

    public static string Current => _requested ?? Texts.Language;

    public static IDisposable Request(string language)
    {
        var previous = _requested;
        // Any value other than "en", including null or "EN", is stored as "ar".
        _requested = language == "en" ? "en" : "ar";
        // The scope restores the value captured here, so nested scopes must be disposed innermost
        // first or an outer language comes back too early.
        return new Scope(() => _requested = previous);
    }

    private sealed class Scope : IDisposable
    {
        private Action? _undo;
        public Scope(Action undo) => _undo = undo;
        public void Dispose()
        {
            // Clearing the action makes a second Dispose do nothing.
            _undo?.Invoke();
            _undo = null;
        }
    }
}
