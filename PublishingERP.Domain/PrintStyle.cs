/*
 * An immutable print-layout record in which every parameter has a default, so `new()` gives the
 * standard layout and `with` expressions override single settings. String options hold lowercase
 * keys from the constants below rather than enum values. Nothing in the record checks that a given
 * string matches one of those constants. The paper constants A4 and A5 are the exception to the
 * lowercase keys.
 */
using System.Collections.Generic;

namespace PublishingERP.Domain;

/// <summary>
/// إعدادات تصميم المستندات المطبوعة: الرأس والشعار والجدول والتذييل والورق.
/// </summary>
public sealed record PrintStyle(
    string Template = PrintStyle.Classic,
    string LogoPosition = PrintStyle.Right,
    string LogoSize = PrintStyle.Medium,
    string Color = PrintStyle.DefaultColor,
    string Font = PrintStyle.DefaultFont,
    string FontSize = PrintStyle.Normal,
    bool ShowLegalName = true,
    bool ShowAddress = true,
    bool ShowPhone = true,
    bool ShowEmail = true,
    bool ShowWebsite = true,
    bool ShowTaxNumber = true,
    bool ShowRegister = true,
    bool BothNames = false,
    string? HeaderLine = null,
    string TableLines = PrintStyle.Horizontal,
    bool ZebraRows = true,
    bool AccentTableHeader = false,
    bool ShowLineNumber = true,
    bool ShowItemCode = true,
    bool ShowDiscount = true,
    bool ShowLineTax = false,
    bool ShowAmountInWords = true,
    bool AccentTotal = true,
    string? Signature1 = null,
    string? Signature2 = null,
    string? Signature3 = null,
    bool ShowPrintedBy = true,
    bool ShowPageNumber = true,
    string DocumentPaper = PrintStyle.A4,
    string VoucherPaper = PrintStyle.A5,
    string Margins = PrintStyle.Normal)
{
    // ---- قيم القوائم المنسدلة.

    public const string Classic = "classic";
    public const string Modern = "modern";
    public const string Minimal = "minimal";

    /// <summary>
    /// LogoPosition defaults to Right. The four values Right, Center, Left and None form one list.
    /// </summary>
    public const string Right = "right";
    public const string Center = "center";
    public const string Left = "left";
    public const string None = "none";

    /// <summary>
    /// LogoSize defaults to Medium. FontSize does not draw its default from this group; it uses
    /// Normal.
    /// </summary>
    public const string Small = "small";
    public const string Medium = "medium";
    public const string Large = "large";

    /// <summary>
    /// Normal is the default for both FontSize and Margins, so changing this value changes both
    /// defaults at once.
    /// </summary>
    public const string Normal = "normal";
    public const string Narrow = "narrow";
    public const string Wide = "wide";

    /// <summary>
    /// TableLines defaults to Horizontal.
    /// </summary>
    public const string Horizontal = "horizontal";
    public const string Grid = "grid";

    /// <summary>
    /// DocumentPaper defaults to A4 and VoucherPaper to A5.
    /// </summary>
    public const string A4 = "A4";
    public const string A5 = "A5";

    /// <summary>
    /// A hex RGB string, and the default for Color.
    /// </summary>
    public const string DefaultColor = "#1876F2";

    /// <summary>
    /// Matches the first entry of Fonts.
    /// </summary>
    public const string DefaultFont = "almarai";

    /// <summary>الخطوط المتاحة للاختيار.</summary>
    public static readonly IReadOnlyList<string> Fonts =
        ["almarai", "cairo", "tajawal", "plex", "amiri"];

    /// <summary>حد الـ 400 كيلوبايت لملف الشعار.</summary>
    public const int MaxLogoBytes = 400 * 1024;

    /// <summary>
    /// Built once with the parameterless constructor. As a record, it compares equal by value to
    /// any new PrintStyle().
    /// </summary>
    public static PrintStyle Default { get; } = new();
}
