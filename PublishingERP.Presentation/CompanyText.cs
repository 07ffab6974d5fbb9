namespace PublishingERP.Presentation;

/// <summary>The company's name as the window and the pages show it.</summary>
public static class CompanyText
{
    /// <summary>
    /// The name the printed page carries: its English name in English when the profile has one;
    /// otherwise the name the company was set up with.
    /// </summary>
    public static string Name(ErpSession s) => PrintBuilder.Company(s);
}
