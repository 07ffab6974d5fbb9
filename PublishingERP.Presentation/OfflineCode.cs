using System;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PublishingERP.Presentation;

/// <summary>
/// The subscription terms an offline code carries.
/// </summary>
public sealed record OfflineCode(
    long Subscription,
    string Status,
    DateOnly? EndsOn,
    int Devices,
    int Users,
    DateTime IssuedUtc,
    int WarehouseDevices = 0)
{
    /// <summary>
    /// A suspended or expired subscription turns read-only.
    /// Unbounded (EndsOn = null) is not "expired".
    /// </summary>
    public bool IsWritable(DateOnly today) =>
        SubscriptionStatus.IsWritable(Status) && (EndsOn is null || today <= EndsOn.Value);
}
