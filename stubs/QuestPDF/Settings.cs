// A stand-in for QuestPDF (not served): its global settings, as far as the printer sets them.

using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>The library-wide choices, set once before any document is generated.</summary>
public static class Settings
{
    /// <summary>The licence the caller declares; the stand-in only keeps it.</summary>
    public static LicenseType? License { get; set; }

    /// <summary>When false, only fonts registered through FontManager are used.</summary>
    public static bool UseEnvironmentFonts { get; set; } = true;
}
