using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One country offered for selection.</summary>
public sealed record CountryOption(ICountryPack Pack)
{
    public string Code => Pack.Code;
    public string Name => CountryPacks.NameOf(Pack);
}

/// <summary>One currency offered for selection.</summary>
public sealed record CurrencyOption(Currency Currency)
{
    public string Code => Currency.Code;

    /// <summary>Translated name with its code, so an unfamiliar code is recognisable.</summary>
    public string Name => CountryPacks.NameOf(Currency);
}

/// <summary>The countries a user can pick, and every currency that could be recorded.</summary>
public static class CountryPacks
{
    /// <summary>
    /// Egypt and the UAE come first, followed by the remaining countries in the order
    /// ArabCountries.All gives them.
    /// </summary>
    public static IReadOnlyList<ICountryPack> All { get; } = new ICountryPack[]
    {
        PublishingERP.Countries.Egypt.EgyptPack.Instance,
        PublishingERP.Countries.UAE.UaePack.Instance,
    }.Concat(PublishingERP.Countries.Arab.ArabCountries.All).ToList();

    /// <summary>Currency of every country, plus the few currencies that belong to no single state.</summary>
    public static IReadOnlyList<Currency> Currencies { get; } = All.Select(c => c.Currency)
        .Concat(PublishingERP.Countries.Arab.ArabCountries.ExtraCurrencies)
        .Distinct()
        .ToList();

    /// <summary>
    /// The code is trimmed and upper-cased before comparing, so " eg" finds "EG". A null code is
    /// treated as empty, and no match returns null.
    /// </summary>
    public static ICountryPack Find(string code)
        => All.FirstOrDefault(c => c.Code == (code ?? "").Trim().ToUpperInvariant());

    public static Currency FindCurrency(string code)
        => Currencies.FirstOrDefault(c => c.Code == (code ?? "").Trim().ToUpperInvariant());

    /// <summary>The country's name, translated.</summary>
    public static string NameOf(ICountryPack c) => Texts.Get("Country." + c.Code);

    /// <summary>Currency, its name translated; the code stays an identifier.</summary>
    public static string NameOf(Currency c)
        => Texts.Format("Currency.Display", Texts.Get("Currency." + c.Code + ".Name"), Display.Isolate(c.Code));
}
