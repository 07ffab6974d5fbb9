/*
 * Backs the print-order page: the constructor fills the printer and edition pick lists, resets the
 * form and loads the existing orders into rows. Typing a quantity or unit cost refreshes a rounded
 * expected-cost preview. Save runs Post through Attempt. Post parses the fields, throws
 * DomainException on a missing or invalid value, and hands a PrintOrder to the session's ordering
 * command. It then keeps the new document's id for PrintLast, resets the form and reloads the
 * rows.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One print order as shown in the list.</summary>
public sealed record PrintOrderRowView(
    string Number,
    string Date,
    string Printer,
    string Edition,
    string Quantity,
    string ExpectedCost,
    string Received,
    string Remaining,
    string Due,
    string State,
    string Specification);

/// <summary>
/// Orders placed with the printers.
/// </summary>
public sealed class PrintOrderViewModel : PageViewModel
{
    private readonly ErpSession _s;

    private string? _printer, _edition;
    private string _date = "", _quantity = "", _unitCost = "", _due = "", _spec = "", _expected = "";
    private IReadOnlyList<PrintOrderRowView> _rows = [];

    public PrintOrderViewModel(ErpSession session)
    {
        _s = session;
        Printers = PublishingLists.Parties(session, PartyRoles.Printer);
        Editions = PublishingLists.Books(session);

        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        PrintLast = new RelayCommand(() =>
        {
            // LastDocumentId is set only by a successful Post, so before any order is posted from
            // this page there is nothing to print and an error text is shown instead.
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(_s, () => PrintBuilder.PrintOrder(_s, LastDocumentId), false);
        });

        Clear();
        Reload();
    }

    public IReadOnlyList<Choice<string>> Printers { get; }
    public IReadOnlyList<Choice<string>> Editions { get; }

    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public RelayCommand PrintLast { get; }

    public string Hint => Texts.Get("Pub.Order.Hint");

    /// <summary>The last order's print-out, while one can still be asked for.</summary>
    public string? LastDocumentId { get; private set; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    /// <summary>
    /// Only quantity and unit cost feed the preview, and it reruns only when Set reports that the
    /// text actually changed.
    /// </summary>
    public string QuantityText { get => _quantity; set { if (Set(ref _quantity, value ?? "")) Preview(); } }
    public string UnitCostText { get => _unitCost; set { if (Set(ref _unitCost, value ?? "")) Preview(); } }
    public string DueText { get => _due; set => Set(ref _due, value ?? ""); }
    public string Specification { get => _spec; set => Set(ref _spec, value ?? ""); }
    public string ExpectedText { get => _expected; private set => Set(ref _expected, value); }

    public string? PrinterCode { get => _printer; set => Set(ref _printer, value); }
    public string? EditionCode { get => _edition; set => Set(ref _edition, value); }

    public IReadOnlyList<PrintOrderRowView> Rows { get => _rows; private set => Set(ref _rows, value); }

    private void Preview()
    {
        // The preview appears only when the quantity parses and is above zero and the cost parses
        // and is not negative; otherwise it is blank. For example, quantity 500 at cost 2.345
        // gives 1172.5, rounded by the session currency before formatting.
        ExpectedText =
            VoucherText.TryAmount(QuantityText, out var quantity) && quantity > 0  &&
            VoucherText.TryAmount(UnitCostText, out var cost) && cost >= 0
                ? Texts.Format("Pub.Order.Expected", Display.Money(_s.Currency.Round(quantity * cost), _s.Currency.Decimals))
                : "";
    }

    private void Reload()
    {
        var today = _s.Today;
        // Each order gives one row. Received and remaining are left blank at zero, and remaining
        // is also blank when negative. The state is tested in the order over, done, late, open, so
        // an over-delivered order never shows as late.
        Rows = [.. _s.PrintOrders.Orders().Select(o => new PrintOrderRowView(
            Display.Isolate(o.Number),
            Display.Date(o.Date),
            VoucherText.PartyName(_s, o.PrinterCode),
            PublishingLists.EditionName(_s, o.EditionId),
            Display.Money(o.Quantity, 0),
            VoucherText.Total(o.ExpectedCost, _s.Currency.Decimals),
            o.Received == 0 ? "" : Display.Money(o.Received, 0),
            o.Remaining <= 0 ? "" : Display.Money(o.Remaining, 0),
            o.DueDate is { } due ? Display.Date(due) : "",
            Texts.Get(o.IsOver ? "Pub.Order.State.Over"
                    : o.IsComplete ? "Pub.Order.State.Done"
                    : o.IsLateOn(today) ? "Pub.Order.State.Late" : "Pub.Order.State.Open"),
            o.Specification))];
    }

    private void Clear()
    {
        // The form resets to today's date, blank amounts, and the first printer and edition, or
        // null when a list is empty. Preview is called afterwards so the expected text is cleared
        // even if the quantity was already blank and its setter did nothing.
        DateText = Display.Date(_s.Today);
        QuantityText = UnitCostText = DueText = Specification = "";
        PrinterCode = Printers.FirstOrDefault()?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
        Preview();
    }

    private void Post()
    {
        // A null code, which Clear leaves behind when a pick list is empty, stops the post with a
        // message before anything is parsed.
        var printer = PrinterCode ?? throw new DomainException(Texts.Get("Pub.PrinterRequired"));
        var edition = EditionCode ?? throw new DomainException(Texts.Get("Pub.EditionRequired"));

        var quantity = PublishingLists.Amount(QuantityText, "Pub.QuantityInvalid");
        // Unit cost may be zero but not negative, the same rule the preview uses.
        if (!VoucherText.TryAmount(UnitCostText, out var cost) || cost < 0)
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));

        // The due date is optional. The returned document supplies both the id kept for PrintLast
        // and the number shown in the confirmation.
        var doc = SessionCommands.Do(_s, _s.PrintOrders.OrderPrinting,
            new PrintOrder(VoucherText.Date(DateText), printer, edition,
                           quantity, cost, Specification, VoucherText.OptionalDate(DueText)));

        LastDocumentId = doc.Id;
        // The id is stored before the reset, so PrintLast can still reach this order after the
        // form is cleared.
        Clear();
        Reload();
        // The confirmation uses the parsed quantity and cost held in locals, because Clear has
        // already emptied the form fields.
        Info = Texts.Format("Pub.Order.Posted", doc.Number, Display.Money(quantity, 0),
                            VoucherText.Total(_s.Currency.Round(quantity * cost), _s.Currency.Decimals));
    }
}
