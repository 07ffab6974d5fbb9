namespace PublishingERP.Presentation;

/// <summary>The company's name as the window and the pages show it.</summary>
public static class CompanyText
{
    /// <summary>
    /// Its English name in English when the profile has one, as the printed page does; otherwise
    /// the name the company was set up with.
    /// </summary>
    public static string Name(ErpSession s)
    {
        if (!Texts.IsRightToLeft && s.Kernel.Profile.EnglishName is { Length: > 0 } english)
            return english.Trim();
        return s.Kernel.CompanyName;
    }
}
