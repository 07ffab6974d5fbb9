/*
 * Chooses the single status line the shell shows, or null. Cloud installations are judged by
 * subscription status and end date. Suspended is checked first, then expired or past the end date,
 * then an end date within 14 days. Other installations map the licence view's condition to a text,
 * a tone, an optional action label and an optional notice, and any condition not listed gives
 * null.
 */
namespace PublishingERP.Presentation;

/// <summary>
/// One line the shell shows about the installation's licence or subscription condition. Only
/// one line is shown at a time.
/// </summary>
public sealed record LicenseStatus(string Text, string Tone, string? ActionText, string? Notice)
{
    /// <summary>Severity of the line.</summary>
    public const string Info = "info", Warn = "warn", Error = "err";

    /// <summary>The line to show, or null when there is nothing to report.</summary>
    public static LicenseStatus? Of(ShellViewModel shell)
    {
        if (shell.IsCloud)
        {
            if (shell.Cloud is not { } cloud) return null;
            // Only the calendar day of the UTC clock is compared, so the time of day never
            // matters.
            var today = DateOnly.FromDateTime(shell.Clock.UtcNow);
            if (cloud.SubscriptionStatus == "suspended")
                return new(Texts.Get("Subscription.Bar.Suspended"), Error, null, null);
            // A past end date counts as expired even when the status text does not say so.
            if (cloud.SubscriptionStatus == "expired" ||
                (cloud.SubscriptionEndsOn is { } lapsed && today > lapsed))
                return new(Texts.Get("Subscription.Bar.Expired"), Error, null, null);
            // Dates already past returned at the check above, so this warns for 0 to 14 days left.
            // For example, ends on today plus 14 warns, and today plus 15 does not.
            if (cloud.SubscriptionEndsOn is { } ends && ends.DayNumber - today.DayNumber <= 14)
                return new(Texts.Format("Subscription.Bar.Expiring", [Display.Isolate(Display.Date(ends))]), Warn, null, null);
            return null;
        }

        if (shell.Licensing is not { } licensing) return null;
        var view = licensing.View;
        // This label is the action for the expired, suspended, released and revoked conditions.
        string code = Texts.Get("License.Bar.EnterCode");
        // Grace and Expiring read their dates through .Value, so the view must carry those dates
        // for these conditions. ExcessDevice shows 0 when BlockLimit is missing.
        return view.Condition switch
        {
            LicenseCondition.Grace => new(Texts.Format("License.Bar.Grace", [Display.Isolate(Display.Date(view.GraceEndsOn!.Value))]), Info, Texts.Get("License.Bar.Activate"), null),
            LicenseCondition.Expiring => new(Texts.Format("Subscription.Bar.Expiring", [Display.Isolate(Display.Date(view.EndsOn!.Value))]), Warn, null, null),
            LicenseCondition.Unlicensed => new(Texts.Get("License.Bar.Unlicensed"), Error, Texts.Get("License.Bar.Activate"), null),
            LicenseCondition.Expired => new(Texts.Get("Subscription.Bar.Expired"), Error, code, null),
            LicenseCondition.Suspended => new(Texts.Get("Subscription.Bar.Suspended"), Error, code, null),
            LicenseCondition.Released => new(Texts.Get("License.Bar.Released"), Error, code, Texts.Get("License.Released")),
            LicenseCondition.Revoked => new(Texts.Get("License.Bar.Revoked"), Error, code, Texts.Get("Cloud.Activation.Revoked")),
            LicenseCondition.ExcessDevice => new(Texts.Format("License.Bar.Excess", [view.BlockLimit.GetValueOrDefault()]), Error, Texts.Get("License.Bar.Details"), Texts.Format("License.Excess.Details", [view.BlockLimit.GetValueOrDefault()])),
            _ => null,
        };
    }
}
