namespace PublishingERP.Presentation;

/// <summary>
/// A limit of zero or less means no warehouse devices are covered, so a different message is shown.
/// </summary>
public static class WarehouseLicense
{
    /// <summary>
    /// The refusal shown on every device above the limit.
    /// </summary>
    public static string Refusal(int limit) => limit > 0
        ? Texts.Format("Wh.License.Full", limit)
        : Texts.Get("Wh.License.None");
}
