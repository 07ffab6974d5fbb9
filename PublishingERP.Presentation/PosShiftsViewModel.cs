using System.Linq;
using System.Text.Json;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One register session on one row, all as display strings — <i>Invoice</i> is the invoice
/// number of the session, blank when there is none.
/// </summary>
public sealed record PosShiftView(string Shift, string Device, string Opened, string Cashier,
    string Sales, string Returns, string Cash, string Card, string Expected, string Counted,
    string Difference, string Invoice, string State);

/// <summary>
/// The point of sale's shifts — one row per register session, the money it took, and whether it
/// is closed.
/// </summary>
/// <remarks>
/// Read-only: every figure comes from the shifts themselves, so <see cref="Refresh"/> is the whole
/// interaction.
/// </remarks>
public sealed class PosShiftsViewModel : PageViewModel
{
    private readonly ErpSession _s;

    public PosShiftsViewModel(ErpSession session)
    {
        _s = session;
        Refresh = new RelayCommand(() => Attempt(Load));
        Load();
    }

    public RelayCommand Refresh { get; }

    public IReadOnlyList<PosShiftView> Rows { get; private set; } = Array.Empty<PosShiftView>();

    public string Summary { get; private set; } = "";

    private string Money(decimal v) => Display.Money(v, _s.Currency.Decimals);

    private void Load()
    {
        var shifts = _s.PointOfSale.ShiftRows();
        Rows = shifts.Select(r =>
        {
            // A shift whose device is no longer found still shows its raw device id.
            var device = _s.Kernel.Pos.FindDevice(r.Shift.DeviceId)?.Name ?? r.Shift.DeviceId;
            return new PosShiftView(
                r.Shift.Id,
                device,
                r.Shift.OpenedAtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                r.Shift.OpenedBy,
                r.Sales.ToString(System.Globalization.CultureInfo.InvariantCulture),
                r.Returns.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Money(r.Cash),
                Money(r.Card),
                Money(r.Expected),
                r.Shift.CountedCash is { } c ? Money(c) : "",
                r.Difference is { } d ? Money(d) : "",
                r.InvoiceNumber ?? "",
                Texts.Get(r.Shift.IsClosed ? "Pos.Shift.Closed" : "Pos.Shift.Open"));
        }).ToList();

        // The summary counts all shifts and the open ones, but the takings add up cash and card
        // for closed shifts only.
        Summary = Texts.Format("Pos.Shifts.Summary",
            shifts.Count,
            shifts.Count(r => !r.Shift.IsClosed),
            Money(shifts.Where(r => r.Shift.IsClosed).Sum(r => r.Cash + r.Card)));

        // Rows and Summary are replaced rather than changed in place, so the view has to be told
        // to read them again.
        Raise(nameof(Rows));
        Raise(nameof(Summary));
    }
}
