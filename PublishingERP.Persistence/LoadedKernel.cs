using System.Text.Json;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Persistence;

/// <summary>
/// A fully-hydrated set of company components, plus the settings name and
/// branch the kernel was loaded for.
/// </summary>
public sealed record LoadedKernel(
    string CompanyId,
    Currency BaseCurrency,
    IReadOnlyDictionary<string, Currency> Currencies,
    AccountingPolicy Policy,
    ChartOfAccounts Chart,
    AccountMapping Mapping,
    FiscalCalendar Calendar,
    Ledger Ledger,
    DocumentService Documents,
    InventoryEngine Inventory,
    AuditLog Log,
    PartyRegistry Parties,
    PublishingCatalog Catalog,
    CompanyRegistry Company,
    BudgetRegistry Budget,
    string SettingsName = "",
    string BranchId = "")
{
    /// <summary>
    /// The configuration alone — what first-run setup writes: settings, chart, mapping, calendar,
    /// document types and stock places, with empty books for everything else.
    /// </summary>
    public LoadedKernel(string companyId, Currency baseCurrency, AccountingPolicy policy, ChartOfAccounts chart,
        AccountMapping mapping, FiscalCalendar calendar, DocumentService documents, InventoryEngine inventory,
        string? companyName = null, string? branchId = null, string? countryCode = null)
        : this(companyId, baseCurrency, new Dictionary<string, Currency> { [baseCurrency.Code] = baseCurrency }, policy,
            chart, mapping, calendar, new Ledger(), documents, inventory, new AuditLog(), new PartyRegistry(),
            new PublishingCatalog(), new CompanyRegistry(), new BudgetRegistry(), companyName ?? "", branchId ?? "")
    {
        CountryCode = countryCode;
    }

    /// <summary>The country pack's code from the settings row, or null when none is set.</summary>
    public string? CountryCode { get; init; }

    /// <summary>The currencies kept beside the base currency.</summary>
    public IEnumerable<Currency> OtherCurrencies => Currencies.Values.Where(c => c != BaseCurrency);

    /// <summary>
    /// Display name: the company profile name when present, otherwise the settings name.
    /// </summary>
    public string CompanyName => Company.Profile?.Name ?? SettingsName;

    /// <summary>Full company identity; falls back to a profile built from the settings name.</summary>
    public CompanyProfile Profile =>
        Company.Profile
        ?? new CompanyProfile(
            CompanyId, SettingsName,
            LegalName: SettingsName,
            Print: null, Logo: null);

    /// <summary>
    /// Untracked-issue-number set. Defaults to a fresh
    /// <see cref="HashSet{T}"/> when not initialised.
    /// </summary>
    public IReadOnlySet<string> IssueUntracked { get; init; } = new HashSet<string>();

    /// <summary>
    /// Point-of-sale terminal registry. Defaults to a fresh
    /// <see cref="PointOfSaleRegistry"/> when not initialised.
    /// </summary>
    public PointOfSaleRegistry Pos { get; init; } = new();

    /// <summary>
    /// Item-keyed cover registry. Defaults to a fresh
    /// <see cref="CoverRegistry"/> when not initialised.
    /// </summary>
    public CoverRegistry Covers { get; init; } = new();

    /// <summary>
    /// Entry request registry. Defaults to a fresh
    /// <see cref="EntryRequestBook"/> when not initialised.
    /// </summary>
    public EntryRequestBook EntryRequests { get; init; } = new();
}
