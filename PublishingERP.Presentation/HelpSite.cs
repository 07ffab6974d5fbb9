namespace PublishingERP.Presentation;

/// <summary>Where the help blog lives, derived from the updates address (which
/// is configurable) so the blog and the updater always agree.</summary>
public static class HelpSite
{
    /// <summary>The two addresses this program used before it moved.</summary>
    public const string OldUpdates = "https://legacy-site.example/erp-updates/latest.json";
    /// <summary>
    /// Moved compares against these with trailing slashes ignored, so both the form with a slash
    /// and the form without match.
    /// </summary>
    public const string OldCloud   = "https://cloud.legacy-site.example/";

    /// <summary>Keep a saved address, unless it is blank or one of the retired
    /// defaults. A retired default would otherwise pin this installation to the
    /// old station and leave its updates behind; an address somebody typed by hand
    /// is not the default and is never mistaken for it.</summary>
    public static string Moved(string saved, string old, string current) =>
        !string.IsNullOrWhiteSpace(saved) && !string.Equals(
            saved.Trim().TrimEnd('/'), old.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase)
            ? saved
            : current;

    /// <summary>
    /// <c>https://updates.example.com/app/latest.json</c> →
    /// <c>https://help.example.com</c>, falling back to the same host with a
    /// <c>blog/</c> path for a non-standard address.
    /// </summary>
    public static Uri From(Uri updateManifest)
    {
        if (!updateManifest.Host.StartsWith("updates.", StringComparison.OrdinalIgnoreCase))
            return new Uri(updateManifest, "blog/");

        var host = "help." + updateManifest.Host["updates.".Length..];
        return new UriBuilder(updateManifest.Scheme, host).Uri;
    }
}
