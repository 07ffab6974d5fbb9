using PublishingERP.Application;
using PublishingERP.Countries.Arab;
using PublishingERP.Domain;

namespace PublishingERP.Countries.UAE;

/// <summary>
/// Country pack for the United Arab Emirates: built like every Arab pack, one code and one
/// currency, with the chart and mapping of GeneralChart.
/// </summary>
public static class UaePack
{
    /// <summary>Shared instance.</summary>
    public static ICountryPack Instance { get; } = new ArabCountry("AE", new Currency("AED", 2)); // UAE Dirham
}
