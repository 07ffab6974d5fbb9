/*
 * Holds a company's identity, contact and print settings as an immutable record whose optional
 * fields default to null.
 */
namespace PublishingERP.Domain;

public sealed record CompanyProfile(
    string CompanyId,
    string Name,
    string? LegalName = null,
    string? TaxNumber = null,
    string? CommercialRegister = null,
    string? Address = null,
    string? Phone = null,
    string? Email = null,
    string? Website = null,
    string? PrintFooter = null,
    bool ShowSignatures = true,
    string? EnglishName = null,
    bool BilingualNames = false,
    PrintStyle? Print = null,
    string? Logo = null)
{
    /// <summary>
    /// Always non-null: when Print is null, PrintStyle.Default is returned instead.
    /// </summary>
    public PrintStyle PrintStyle => Print ?? PrintStyle.Default;
}
