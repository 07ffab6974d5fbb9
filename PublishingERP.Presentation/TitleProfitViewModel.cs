/*
 * Builds the per-title profit page from the session's title-profit report for the period in
 * FromText and ToText. Each report row becomes a row of display strings, and the report's totals
 * become one summary line. The constructor loads once straight away. The Refresh command reloads
 * with whatever dates are typed at that moment.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One book as money: what it cost received, what customers paid, what remains.</summary>
public sealed record TitleProfitRowView(
    string Code, string Title, string Author, string Received, string Sold,
    string Revenue, string CostOfSales, string GrossProfit, string Margin,
    string Stock, string StockValue, string Note);

/// <summary>
/// Profit per title: revenue, cost of sales, gross profit and margin, and the stock left, with a
/// note for write-offs and unexplained differences.
/// </summary>
public sealed class TitleProfitViewModel : PageViewModel
{
    private readonly ErpSession _s;

    public TitleProfitViewModel(ErpSession session)
    {
        _s = session;
        // Refresh wraps Load in Attempt. The constructor's own first call to Load does not go
        // through Attempt.
        Refresh = new RelayCommand(() => Attempt(Load));
        Load();
    }

    public RelayCommand Refresh { get; }

    public string Hint => Texts.Get("Title.Hint");

    private string _from = "";
    /// <summary>The start of the period; empty leaves it open.</summary>
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }

    private string _to = "";
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }

    private IReadOnlyList<TitleProfitRowView> _rows = [];
    public IReadOnlyList<TitleProfitRowView> Rows { get => _rows; private set => Set(ref _rows, value); }

    private string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private void Load()
    {
        var d = _s.Currency.Decimals;
        var report = _s.TitleProfit.Report(VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText));

        // Margin stays blank when revenue is zero. The note shows a write-off value first, so a
        // row with both a write-off and an unexplained difference shows only the write-off.
        Rows = report.Rows.Select(r => new TitleProfitRowView(
            Display.Isolate(r.BookId), Names.Book(_s, r.BookId),
            VoucherText.PartyName(_s, r.AuthorPartyCode),
            Q(r.ReceivedQuantity), Q(r.SoldQuantity),
            VoucherText.Total(r.Revenue, d), VoucherText.Total(r.CostOfSales, d),
            VoucherText.Total(r.GrossProfit, d),
            r.Revenue == 0 ? "" : Display.Percent(r.Margin),
            Q(r.StockQuantity), VoucherText.Total(r.StockValue, d),
            r.WriteOffValue != 0 ? Texts.Format("Title.WriteOff", VoucherText.Total(r.WriteOffValue, d))
            : r.Unexplained != 0 ? Texts.Format("Title.Unexplained", VoucherText.Total(r.Unexplained, d))
            : "")).ToList();

        // The counts and totals come from the report itself, not from the formatted row strings.
        Summary = report.Rows.Count == 0
            ? Texts.Get("Title.NoTitles")
            : Texts.Format("Title.Summary", report.Rows.Count,
                VoucherText.Total(report.Revenue, d), VoucherText.Total(report.GrossProfit, d),
                VoucherText.Total(report.StockValue, d));
    }

    /// <summary>
    /// Zero quantities read as empty cells. Other quantities get up to three decimals, so 2.5000
    /// shows as "2.5" and negatives appear in parentheses.
    /// </summary>
    internal static string Q(decimal v) => v == 0 ? "" : v.AsQuantity();
}
