/*
 * Lists receipt counts not yet posted to stock as text rows, and acts on the selected row. The
 * constructor builds both commands and then runs Load through Attempt. Load asks the warehouse for
 * the awaiting counts and maps each count, with its order and lines, to a ReceiptCountView.
 * Posting is handed to the host through the OpenPosting callback, and printing builds the count's
 * document.
 */
using PublishingERP.Application;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Presentation;

/// <summary>
/// IsPrint is true only when the count's order has type code "PRO".
/// </summary>
public sealed record ReceiptCountView(string CountId, string Number, string Date, string Order,
    string Kind, string Party, string Location, string Sound, string Damaged, string Short,
    string Note, bool IsPrint);

/// <summary>
/// Goods counted, not yet posted to stock — the desk that sees a receipt before the stock
/// does. The selected row is handed to the posting window or printed.
/// </summary>
public sealed class ReceiptCountsViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private ReceiptCountView? _selected;

    public IReadOnlyList<ReceiptCountView> Rows { get; private set; } = Array.Empty<ReceiptCountView>();
    public string Summary { get; private set; } = "";

    public ReceiptCountsViewModel(ErpSession s)
    {
        _s = s;
        PostSelected = new RelayCommand(() =>
        {
            // With no selection an error text is set; if no host has assigned OpenPosting, the
            // command does nothing.
            if (_selected is null) Error = Texts.Get("Print.ChooseRow");
            else OpenPosting?.Invoke(_selected.CountId, _selected.IsPrint);
        });
        PrintSelected = new RelayCommand(() =>
        {
            if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            // The document builder is passed as a delegate for the id of the selected count.
            this.PrintDocument(_s, () => PrintBuilder.ReceiptCount(_s, _selected.CountId));
        });
        Attempt(Load);
    }

    /// <summary>
    /// Receives the count id and the IsPrint flag of the selected row.
    /// </summary>
    public Action<string, bool>? OpenPosting { get; set; }
    public RelayCommand PostSelected { get; }
    public RelayCommand PrintSelected { get; }
    public string Hint => Texts.Get("RcvCounts.Hint");

    public ReceiptCountView? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    private void Load()
    {
        Rows = _s.Warehouse.CountsAwaitingPosting(null)
            .Select(c =>
            {
                var order = _s.Warehouse.OrderOf(c);
                var lines = WarehouseOperations.LinesOf(c);
                return new ReceiptCountView(c.Id, c.Number ?? "", Display.Date(c.Date),
                    order?.Number ?? "",
                    order is null ? "" : ReceiptText.OrderKind(order),
                    order is null ? "" : ReceiptText.Party(_s, order),
                    c.LocationId is null ? "" : Names.Location(_s, c.LocationId),
                    Display.AsQuantity(lines.Sum(l => l.Sound)),
                    Display.AsQuantity(lines.Sum(l => l.Damaged)),
                    ReceiptText.Short(lines.Sum(l => l.Short)),
                    WarehouseOperations.NoteOf(c),
                    order?.Type.Code == "PRO");
            })
            .ToList();
        Summary = Texts.Format("RcvCounts.Summary", Rows.Count);
        // Rows and Summary have plain private setters, so without these calls bound views would
        // keep showing the old list.
        Raise(nameof(Rows));
        Raise(nameof(Summary));
    }
}
