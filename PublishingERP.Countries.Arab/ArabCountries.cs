using System.Collections.Generic;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Countries.Arab;

/// <summary>Arab world country packs.</summary>
public static class ArabCountries
{
    /// <summary>
    /// Each pack pairs an upper-case two-letter country code with its local currency. The integer
    /// is the number of decimal places that currency keeps, so 3 means amounts like 1.250 and 0
    /// means whole units only. Codes are not checked for duplicates here, so adding a country twice
    /// yields two packs.
    /// </summary>
    public static IReadOnlyList<ICountryPack> All { get; } = new ICountryPack[]
    {
        // Gulf
        new ArabCountry("SA", new Currency("SAR", 2)), // Saudi Riyal
        new ArabCountry("KW", new Currency("KWD", 3)), // Kuwaiti Dinar
        new ArabCountry("QA", new Currency("QAR", 2)), // Qatari Riyal
        new ArabCountry("BH", new Currency("BHD", 3)), // Bahraini Dinar
        new ArabCountry("OM", new Currency("OMR", 3)), // Omani Rial

        // Levant & Iraq
        new ArabCountry("JO", new Currency("JOD", 3)), // Jordanian Dinar
        new ArabCountry("IQ", new Currency("IQD", 3)), // Iraqi Dinar
        new ArabCountry("LB", new Currency("LBP", 2)), // Lebanese Pound
        new ArabCountry("SY", new Currency("SYP", 2)), // Syrian Pound
        new ArabCountry("PS", new Currency("ILS", 2)), // Palestine circulates the Shekel

        // Yemen & Sudan
        new ArabCountry("YE", new Currency("YER", 2)), // Yemeni Rial
        new ArabCountry("SD", new Currency("SDG", 2)), // Sudanese Pound

        // North Africa
        new ArabCountry("LY", new Currency("LYD", 3)), // Libyan Dinar
        new ArabCountry("TN", new Currency("TND", 3)), // Tunisian Dinar
        new ArabCountry("DZ", new Currency("DZD", 2)), // Algerian Dinar
        new ArabCountry("MA", new Currency("MAD", 2)), // Moroccan Dirham
        new ArabCountry("MR", new Currency("MRU", 2)), // Mauritanian Ouguiya

        // Horn of Africa / Indian Ocean
        new ArabCountry("SO", new Currency("SOS", 2)), // Somali Shilling
        new ArabCountry("DJ", new Currency("DJF", 0)), // Djiboutian Franc (no minor unit)
        new ArabCountry("KM", new Currency("KMF", 0)), // Comorian Franc (no minor unit)
    };

    /// <summary>Common reserve and trade currencies.</summary>
    public static IReadOnlyList<Currency> ExtraCurrencies { get; } = new[]
    {
        new Currency("USD", 2),
        new Currency("EUR", 2),
    };
}

/// <summary>
/// A country pack differs only in code and currency. Chart and mapping always come from
/// GeneralChart, so every Arab country suggests the same accounts.
/// </summary>
public sealed class ArabCountry : ICountryPack
{
    /// <summary>
    /// Values are stored as given, with no validation of the code or the currency.
    /// </summary>
    public ArabCountry(string code, Currency currency) { Code = code; Currency = currency; }
    public string Code { get; }
    public Currency Currency { get; }
    /// <summary>
    /// Every pack returns the same shared list instance. A firm that adapts its chart should copy
    /// it first rather than expect a per-country list.
    /// </summary>
    public IReadOnlyList<Account> SuggestedChart => GeneralChart.Chart;
    /// <summary>
    /// The map is shared like the chart, so its keys and targets stay the same for all packs.
    /// </summary>
    public IReadOnlyDictionary<string, string> SuggestedMapping => GeneralChart.Mapping;
}
