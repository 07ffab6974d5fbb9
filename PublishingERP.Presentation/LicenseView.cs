/*
 * Turns a stored license state into a snapshot of what this installation may do today. Evaluate
 * caps the grace deadline, settles on a day no earlier than the last time already seen, reads the
 * offline code and verifies the stored server certificate for this device, then prefers whichever
 * of the two was issued later. A recorded block outranks everything; with neither source, the
 * grace date or Unlicensed decides; otherwise status and end date give the condition. The record's
 * properties then derive writability, activation and remaining grace days from that condition and
 * Today.
 */
namespace PublishingERP.Presentation;

public sealed partial record LicenseView(
    LicenseCondition Condition,
    string? Subscriber,
    long? SubscriptionId,
    DateOnly? EndsOn,
    int? Devices,
    int? Users,
    DateOnly? GraceEndsOn,
    int? BlockLimit,
    string? Code,
    DateOnly Today,
    int WarehouseDevices = 0)
{
    /// <summary>
    /// An end date at most this many days ahead turns Active into Expiring: ending on day 100,
    /// today 86 gives 14 and warns, today 85 gives 15 and stays Active.
    /// </summary>
    public const int WarnDays = 14;

    public bool IsWritable => Condition is LicenseCondition.Active or LicenseCondition.Expiring or LicenseCondition.Grace;

    /// <summary>
    /// A verified code or server answer holds an active subscription; grace is not an activation.
    /// </summary>
    public bool IsActivated => Condition is LicenseCondition.Active or LicenseCondition.Expiring;

    /// <summary>
    /// Whole days from Today to the grace end, never negative: end on the 10th and today the 7th
    /// gives 3; no grace date or a past one gives 0.
    /// </summary>
    public int GraceDaysLeft => this.GraceEndsOn is { } end ? Math.Max(0, end.DayNumber - this.Today.DayNumber) : 0;

    public static readonly DateOnly LastGraceDay = new(2026, 11, 30);

    public static LicenseView Evaluate(
        LicenseState state, DateTime nowUtc, IReadOnlyList<string> keys,
        DeviceIdentity device, DateOnly? lastGraceDay = null)
    {
        var last = lastGraceDay ?? LastGraceDay;
        // A stored grace end later than the cutoff is pulled back to it, so no state runs grace
        // past that day.
        if (state.GraceEndsOn is { } grace && grace > last)
            state = state with { GraceEndsOn = last };
        // A clock moved up by an hour and back must re-warn and re-block on the real days.
        var observed = state.SeenUtc is { } seen && seen > nowUtc ? seen : nowUtc;
        var today = DateOnly.FromDateTime(observed);
        var offline = OfflineCodes.Read(state.Code, keys);
        // A certificate that does not verify for this device gives null and counts as absent
        // below.
        var server = state.Server is { } stored ? LicenseCodec.VerifyFor(stored, keys, device) : null;

        // The code text is reported only when it reads as an offline code.
        var codeText = offline is null ? null : state.Code;
        // The later-issued source wins, ties going to the server, matching the status choice
        // below, so warehouse seats and status come from one source.
        var warehouse = server is not null && (offline is null || server.IssuedUtc >= offline.IssuedUtc)
            ? server.WarehouseDevices
            : offline?.WarehouseDevices ?? 0;

        LicenseView View(LicenseCondition c, string? subscriber = null, long? id = null,
            DateOnly? ends = null, int? devices = null, int? users = null)
            => new(c, subscriber, id, ends, devices, users, state.GraceEndsOn, state.BlockLimit, codeText, today, warehouse);

        // A block wins even over a valid code or a future end date; any block text other than
        // released or devices counts as revoked.
        if (state.Block is { } block)
        {
            var blocked = block switch
            {
                "released" => LicenseCondition.Released,
                "devices" => LicenseCondition.ExcessDevice,
                _ => LicenseCondition.Revoked,
            };
            return View(blocked, server?.Subscriber, server?.Subscription ?? offline?.Subscription);
        }

        string? status = null;
        DateOnly? ends = null;
        int devs = 0, people = 0;
        long subscription = 0;
        string? subscriber = null;

        if (server is not null && (offline is null || server.IssuedUtc >= offline.IssuedUtc))
        {
            (status, ends, devs, people, subscription, subscriber) =
                (server.Status, server.EndsOn, server.Devices, server.Users, server.Subscription, server.Subscriber);
        }
        else if (offline is not null)
        {
            (status, ends, devs, people, subscription) = (offline.Status, offline.EndsOn, offline.Devices, offline.Users, offline.Subscription);
            // The server's subscriber name appears beside an offline code only when both carry the
            // same subscription.
            subscriber = server is not null && server.Subscription == offline.Subscription ? server.Subscriber : null;
        }
        else if (state.GraceEndsOn is { } runsUntil && today <= runsUntil)
        {
            // With no source at all, grace holds through its last day inclusive.
            return View(LicenseCondition.Grace);
        }
        else
        {
            return View(LicenseCondition.Unlicensed);
        }

        // An explicit suspended or expired status wins over dates; otherwise a past end expires,
        // one within WarnDays warns, and no end date stays Active.
        var condition = status switch
        {
            "suspended" => LicenseCondition.Suspended,
            "expired" => LicenseCondition.Expired,
            _ when ends is { } end && today > end => LicenseCondition.Expired,
            _ when ends is { } e && e.DayNumber - today.DayNumber <= WarnDays => LicenseCondition.Expiring,
            _ => LicenseCondition.Active,
        };

        return View(condition, subscriber, subscription, ends, devs, people);
    }
}
