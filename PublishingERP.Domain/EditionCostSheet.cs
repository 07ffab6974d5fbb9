namespace PublishingERP.Domain;

/// <summary>
/// Management cost sheet for one edition: the costed items, each either capitalizable or expensed.
/// </summary>
public sealed class EditionCostSheet {
    /// <param name="editionId">The edition this costing belongs to.</param>
    /// <param name="currency">Currency to round amounts to.</param>
    public EditionCostSheet(string editionId, Currency currency) {
        // Nothing is checked here; the edition id and currency are stored as given.
        EditionId = editionId;
        this.Currency = currency;
    }

    /// <summary>
    /// Amounts are rounded to the currency as they are added, so every total below is a sum of
    /// already-rounded amounts and never needs rounding again.
    /// </summary>
    private readonly List<(string Category, decimal Amount, bool Capitalizable)> _items = [];

    /// <summary>Edition this sheet costs.</summary>
    public string EditionId { get; }
    /// <summary>Currency of record.</summary>
    public Currency Currency { get; }

    /// <summary>Add a cost item; capitalizable items go to WIP, others to expense.</summary>
    /// <param name="category">Cost category label.</param>
    /// <param name="amount">Cost amount.</param>
    /// <param name="capitalizable">Whether it may be added to the edition's cost value.</param>
    public void Add(string category, decimal amount, bool capitalizable) => _items.Add((category, Currency.Round(amount), capitalizable));

    /// <summary>Total of all costed items.</summary>
    public decimal ManagementCost => _items.Sum(i => i.Amount);
    /// <summary>Capitalizable portion of the sheet.</summary>
    public decimal CapitalizableCost => _items.Where(i => i.Capitalizable).Sum(i => i.Amount);
    /// <summary>Per-copy management unit cost.</summary>
    /// <param name="printRun">Print run size; zero yields zero.</param>
    public decimal ManagementUnitCost(int printRun) => printRun is 0 ? 0 : decimal.Round(ManagementCost / printRun, 4, MidpointRounding.AwayFromZero);
    /// <summary>The costed items.</summary>
    public IReadOnlyList<(string Category, decimal Amount, bool Capitalizable)> Items => _items;
}
