/*
 * Builds a sales-quotation register from the session, turning each quotation into display text
 * once, at construction. The summary shows how many quotations there are, how many are fully
 * converted, and the total of all of them. Both commands act on whichever row is selected when
 * they run: one prints that quotation, the other passes its document id to the conversion
 * callback.
 */
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>Sales quotations — the printed "Quotation" document addresses the customer, so
/// each row carries the customer's name (a placeholder where a quotation was opened anonymously).</summary>
public sealed record QuotationRegisterRow(string DocumentId, string Number, string Date,
    string ValidUntil, string Customer, string Net, string Tax, string Total, string State);

public sealed class QuotationRegisterViewModel : PageViewModel
{
    private readonly Action<string>? _convert;

    public QuotationRegisterViewModel(ErpSession s, Action<string>? convert = null)
    {
        _convert = convert;
        int d = s.Currency.Decimals;
        DateOnly today = s.Today;
        IReadOnlyList<QuotationRow> rows = s.Quotations.Quotations();
        // State is chosen in a fixed order. Fully converted wins, then partly converted, then
        // expired as of the session's date, otherwise open. So an expired quotation that is partly
        // converted shows as partly converted.
        Rows = rows.Select(r => new QuotationRegisterRow(r.DocumentId, r.Number, Display.Date(r.Date),
            r.ValidUntil is { } v ? Display.Date(v) : "—",
            r.CustomerCode is null
                ? Texts.Get("Quote.NoCustomer")
                : VoucherText.PartyName(s, r.CustomerCode),
            Display.Money(r.Net, d), Display.Money(r.Tax, d), Display.Money(r.Total, d),
            Texts.Get(r.IsFullyConverted ? "Quote.State.Converted"
                : r.IsPartlyConverted ? "Quote.State.Partly"
                : r.IsExpiredOn(today) ? "Quote.State.Expired" : "Quote.State.Open"))).ToList();
        Summary = Texts.Format("Quote.RegisterSummary", rows.Count,
            rows.Count(r => r.IsFullyConverted), VoucherText.Total(rows.Sum(r => r.Total), d));
        PrintSelected = new(() =>
        {
            if (Selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            PrintDocument(s, () => PrintBuilder.Quotation(s, Selected.DocumentId));
        });
        Convert = new(() =>
        {
            Error = null;
            if (Selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            // All() is true on an empty list, so a quotation with no convertible items also gets
            // the nothing-left message.
            if (s.Quotations.Convertible(Selected.DocumentId).All(i => i.Remaining <= 0)) { Error = Texts.Get("Quote.NothingLeft"); return; }
            // With no callback supplied, a valid selection does nothing and sets no error.
            _convert?.Invoke(Selected.DocumentId);
        });
    }

    public IReadOnlyList<QuotationRegisterRow> Rows { get; }
    public string Summary { get; }
    public QuotationRegisterRow? Selected { get; set; }
    public RelayCommand PrintSelected { get; }
    public RelayCommand Convert { get; }
}
