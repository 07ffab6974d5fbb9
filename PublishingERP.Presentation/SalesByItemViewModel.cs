/*
 * Lists, item by item, the quantities sent out and the net revenue for a period, with optional
 * from and to dates. Load asks the session's sales service for the rows, turns each into display
 * strings, and builds a one-line summary of the totals. The constructor calls Load directly, while
 * the Refresh command runs it through Attempt.
 */
using PublishingERP.Application;


namespace PublishingERP.Presentation;

/// <summary>What we have sent out, item by item, over a period - and what came of it.</summary>
public sealed class SalesByItemViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private IReadOnlyList<ItemSalesView> _rows = Array.Empty<ItemSalesView>();
    private string _from = "", _to = "", _summary = "";

    public SalesByItemViewModel(ErpSession s)
    {
        _s = s;
        Refresh = new RelayCommand(() => Attempt(Load));
        Load();
    }

    public RelayCommand Refresh { get; }

    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }

    public IReadOnlyList<ItemSalesView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    // An empty cell, not "0", for a column the item does not use.
    private static string Qty(decimal q) => q == 0 ? "" : Display.AsQuantity(q);

    private void Load()
    {
        // Both date boxes go through VoucherText.OptionalDate before the query, so either end of
        // the period can be left open.
        var rows = _s.Sales.SalesByItem(VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText));
        var dec = _s.Currency.Decimals;

        Rows = [.. rows.Select(r => new ItemSalesView(
            r.ItemId,
            Names.Item(_s, r.ItemId),
            Qty(r.DirectQuantity),
            Qty(r.ConsignmentQuantity),
            Qty(r.Quantity),
            Display.Money(r.NetRevenue, dec)))];

        // Qty turns a zero total into an empty string, so the pattern falls back to "0". For
        // example, no rows gives a sum of 0, Qty returns "", and the summary shows "0" rather than
        // a blank count.
        Summary = Texts.Format("SalesByItem.Summary", Qty(rows.Sum(r => r.Quantity)) is { Length: > 0 } q ? q : "0", VoucherText.Total(rows.Sum(r => r.NetRevenue), dec));
    }
}
