using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One line of the balances report.</summary>
public sealed record StockBalanceRow(string Code, string Name, string Location, string Quantity, string AverageCost, string Value);

/// <summary>What is actually in hand, valued at the weighted average cost so that the column of values reconciles with the accounting postings
/// rather than being a replay of invoice prices.</summary>
public sealed class StockBalancesViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _location;
    private string _summary = "";
    private bool _hideEmpty = true;
    private IReadOnlyList<StockBalanceRow> _rows = Array.Empty<StockBalanceRow>();

    public StockBalancesViewModel(ErpSession session)
    {
        _s = session;
        Locations = new[] { new Choice<string>(null, Texts.Get("Stock.AllLocations")) }
            .Concat(session.Kernel.Inventory.Locations
                .OrderBy(l => l.Id, StringComparer.Ordinal)
                .Select(l => new Choice<string>(l.Id, l.Id + " — " + Names.Of(l))))
            .ToList();
        // Later reloads go through Attempt, while the first Load in the constructor runs without
        // it.
        Refresh = new RelayCommand(() => Attempt(Load));
        Load();
    }

    public IReadOnlyList<Choice<string>> Locations { get; }
    public RelayCommand Refresh { get; }

    public string Hint => Texts.Get("Stock.BalancesHint");

    public string LocationId
    {
        get => _location;
        set { if (Set(ref _location, value)) Attempt(Load); }
    }

    /// <summary>A fresh install carries every catalogued item at zero, so an unfiltered report opens as a page of zeros; hiding them turns it into
    /// the list of what is actually held.</summary>
    public bool HideEmpty
    {
        get => _hideEmpty;
        set { if (Set(ref _hideEmpty, value)) Attempt(Load); }
    }

    public IReadOnlyList<StockBalanceRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private void Load()
    {
        var inv = _s.Kernel.Inventory;
        // The currency's decimal places set both the rounding of values and their display.
        var decimals = _s.Currency.Decimals;
        var locations = inv.Locations
            .Where(l => _location is null || string.Equals(l.Id, _location, StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Id, StringComparer.Ordinal).ToList();
        var rows = new List<StockBalanceRow>();
        var held = 0m;
        var valued = 0m;
        foreach (var item in inv.Items.OrderBy(i => i.Id, StringComparer.Ordinal))
        {
            // The average cost is taken per item, not per warehouse, so the same unit cost values
            // the item at every location.
            var average = inv.AverageCost(item.Id);
            foreach (var loc in locations)
            {
                var qty = inv.QuantityAt(item.Id, loc.Id);
                // Zero lines are dropped only when hiding is on; negative quantities always stay
                // and reduce both totals.
                if (qty == 0 && HideEmpty) continue;
                // Each line's value is rounded before it is added, so the grand total is the sum
                // of the values shown, e.g. 3 × 1.005 at two decimals gives 3.02 on the line and
                // in the total.
                var value = _s.Currency.Round(qty * average);
                held += qty;
                valued += value;
                rows.Add(new StockBalanceRow(item.Id, Names.Of(item), Names.Of(loc),
                    Display.AsQuantity(qty), Display.Money(average, Math.Max(decimals, 2)), VoucherText.Total(value, decimals)));
            }
        }
        Rows = rows;
        Summary = Texts.Format("Stock.BalancesSummary", rows.Count, Display.Isolate(Display.AsQuantity(held)),
            VoucherText.Total(valued, decimals));
    }
}
