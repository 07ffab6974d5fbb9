/*
 * Backs a purchase-order entry page. The constructor loads active suppliers and purchasable items
 * as choices, resets the form to one blank line, and fills the grid of saved orders. Line edits
 * call back into Recalculate, which keeps the expected total current. Save runs Post through
 * Attempt: Post validates the non-empty lines, submits the order through SessionCommands.Do, then
 * resets the form, reloads the grid and reports the new order number with its expected total.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One saved purchase order.</summary>
public sealed record PurchaseOrderRowView(
    string Number,
    string Date,
    string Supplier,
    string Items,
    string Quantity,
    string ExpectedCost,
    string Received,
    string Remaining,
    string Due,
    string State,
    string Notes);

/// <summary>Purchase orders — what the press is about to buy from its suppliers.</summary>
public sealed class PurchaseOrderViewModel : PageViewModel
{
    private readonly ErpSession _s;
    /// <summary>
    /// Set by Clear in the constructor; it stays null when no active supplier exists, and Post then
    /// refuses to save.
    /// </summary>
    private string _supplier = null!;
    private string _date = "";
    private string _due = "";
    private string _notes = "";
    /// <summary>
    /// Replaced by Clear's Recalculate before the page is used.
    /// </summary>
    private string _expected = "0";
    private IReadOnlyList<PurchaseOrderRowView> _rows = Array.Empty<PurchaseOrderRowView>();

    public PurchaseOrderViewModel(ErpSession session)
    {
        _s = session;
        Suppliers = session.Kernel.Parties.All
            .Where(p => p.IsActive && p.Roles.HasFlag(PartyRoles.Supplier))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new Choice<string>(p.Code, p.Code + " — " + Names.Of(p)))
            .ToList();
        Items = session.Purchases.PurchasableItems()
            .Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i))).ToList();
        AddLine = new RelayCommand(() => { Add(); });
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        // Clear reads Suppliers, so it must run after Suppliers is assigned above.
        Clear();
        Reload();
    }

    /// <summary>The active suppliers, by code.</summary>
    public IReadOnlyList<Choice<string>> Suppliers { get; }
    public IReadOnlyList<Choice<string>> Items { get; }
    public ObservableCollection<PurchaseOrderLineView> Lines { get; } = new();
    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }

    public string Hint => Texts.Get("Purchase.Order.Hint");

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string DueText { get => _due; set => Set(ref _due, value ?? ""); }
    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }
    public string ExpectedTotal { get => _expected; private set => Set(ref _expected, value); }
    public string? SupplierCode { get => _supplier; set => Set(ref _supplier, value!); }
    public IReadOnlyList<PurchaseOrderRowView> Rows { get => _rows; private set => Set(ref _rows, value); }

    /// <summary>Every purchase order, with what has been received against it so far.</summary>
    private void Reload()
    {
        var today = _s.Today;
        // Received and Remaining show blank when nothing was received or nothing is left. The
        // state text checks over-receipt first, then completion, then lateness against today, and
        // otherwise shows open.
        Rows = _s.PurchaseOrders.Orders()
            .Select(o => new PurchaseOrderRowView(
                Display.Isolate(o.Number),
                Display.Date(o.Date),
                VoucherText.PartyName(_s, o.SupplierCode),
                o.Items.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Display.Quantity(o.Quantity),
                VoucherText.Total(o.ExpectedCost, _s.Currency.Decimals),
                o.Received == 0 ? "" : Display.Quantity(o.Received),
                o.Remaining <= 0 ? "" : Display.Quantity(o.Remaining),
                o.DueDate is { } due ? Display.Date(due) : "",
                Texts.Get(o.IsOver ? "Pub.Order.State.Over"
                    : o.IsComplete ? "Pub.Order.State.Done"
                    : o.IsLateOn(today) ? "Pub.Order.State.Late" : "Pub.Order.State.Open"),
                o.Notes))
            .ToList();
    }

    public PurchaseOrderLineView Add()
    {
        var line = new PurchaseOrderLineView(this);
        Lines.Add(line);
        // The line is renumbered only after it has joined Lines.
        line.Renumber();
        return line;
    }

    internal void RemoveLine(PurchaseOrderLineView line)
    {
        // At least one line always stays on the form; removing the last one is silently ignored.
        if (Lines.Count <= 1)
        {
            return;
        }

        Lines.Remove(line);
        foreach (var l in Lines)
        {
            l.Renumber();
        }

        // The removed line's amount must drop out of the shown total.
        Recalculate();
    }

    internal void Recalculate()
    {
        decimal total = 0;
        foreach (var l in Lines)
        {
            // A line whose quantity or cost does not parse adds nothing instead of failing; for
            // example, 3 at 2.50 plus a line with a bad cost gives 7.50.
            if (VoucherText.TryAmount(l.QuantityText, out var quantity)
                && VoucherText.TryAmount(l.CostText, out var cost))
            {
                total += quantity * cost;
            }
        }

        // Rounding applies once to the sum, not to each line.
        ExpectedTotal = VoucherText.Total(_s.Currency.Round(total), _s.Currency.Decimals);
    }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        // The chained assignment blanks both fields.
        DueText = Notes = "";
        SupplierCode = Suppliers.FirstOrDefault()?.Value;
        Lines.Clear();
        Add();
        Recalculate();
    }

    private void Post()
    {
        var supplier = SupplierCode ?? throw new DomainException(Texts.Get("Purchase.SupplierRequired"));
        var lines = new List<PurchaseOrderLine>();
        // Blank lines are skipped. A filled line with no item or an unparsable amount throws with
        // its line number, so nothing is posted.
        foreach (var l in Lines.Where(l => !l.IsEmpty))
        {
            var item = l.Item?.Value ?? throw new DomainException(
                Texts.Format("Sale.LineItemMissing", l.LineNo));
            if (!VoucherText.TryAmount(l.QuantityText, out var qty) || !VoucherText.TryAmount(l.CostText, out var cost))
            {
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", l.LineNo));
            }

            lines.Add(new PurchaseOrderLine(item, qty, cost));
        }

        var document = SessionCommands.Do(_s, _s.PurchaseOrders.OrderPurchase,
            new PurchaseOrder(VoucherText.Date(DateText), supplier, lines, Notes, VoucherText.OptionalDate(DueText)));

        // Recomputed from the parsed lines that were posted, not from the ExpectedTotal text,
        // which Clear is about to reset.
        var expected = _s.Currency.Round(lines.Sum(l => l.Quantity * l.ExpectedUnitCost));
        // If Do throws, these steps are skipped and the user's entries stay on the form.
        Clear();
        Reload();
        Info = Texts.Format("Purchase.Order.Posted", document.Number, VoucherText.Total(expected, _s.Currency.Decimals));
    }
}
