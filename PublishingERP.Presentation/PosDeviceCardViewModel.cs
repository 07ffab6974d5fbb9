/*
 * Edits point-of-sale registers as a card over a list of rows. The constructor builds the
 * warehouse, treasury and card pick lists before calling Clear, which takes its defaults from
 * them. AllRows turns each device into a display row whose state comes from its latest shift, Load
 * copies a chosen device into the editable properties, and Persist sends them to the point-of-sale
 * save operation and returns the saved code.
 */
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// <b>The point of sale's registers</b>: each one couples a sales location to a
/// treasury cash account and an optional card-settlement account, and can be
/// <i>suspended</i>.
/// </summary>
public sealed class PosDeviceCardViewModel : CardViewModel<PosDeviceRow>
{
    private string _warehouse;
    private string _treasury;
    private string _card;
    private string _code = "";
    private string _name = "";
    private bool _active = true;

    public PosDeviceCardViewModel(ErpSession session) : base(session)
    {
        // Only locations of the own kind can host a register, sorted by id with ordinal comparison
        // so the order does not depend on culture.
        Warehouses = session.Kernel.Inventory.Locations
            .Where(l => l.Kind == LocationKind.Own)
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .Select(l => new Choice<string>(l.Id, $"{l.Id} — {Names.Of(l)}"))
            .ToList();
        Treasuries = TreasuryText.Choices(session);
        // A null value heads the list, so choosing it leaves CardAccount null, which AllRows shows
        // as a blank card column and Persist saves as no card account.
        Cards = new[] { new Choice<string>(null, Texts.Get("Pos.Device.NoCard")) }
            .Concat(Treasuries.Select(c => new Choice<string>(c.Value, c.Display)))
            .ToList();
        Reload();
        Clear();
    }

    protected override string OperationName => "SavePosDevice";

    public override string FormTitle => IsNew
        ? Texts.Get("Pos.Device.New")
        : Texts.Format("Pos.Device.Edit", Code);

    public string Hint =>
        Texts.Format("Pos.Device.Hint", Session.Kernel.Pos.Devices.Count(d => d.IsActive));

    public IReadOnlyList<Choice<string>> Warehouses { get; }

    public IReadOnlyList<Choice<string>> Treasuries { get; }

    /// <summary>The card list is the same accounts, with the no-card entry first.</summary>
    public IReadOnlyList<Choice<string>> Cards { get; }

    public string Code
    {
        get => _code;
        set => Set(ref _code, value ?? "");
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }

    public string WarehouseId
    {
        get => _warehouse;
        set => Set(ref _warehouse, value);
    }

    public string TreasuryAccount
    {
        get => _treasury;
        set => Set(ref _treasury, value);
    }

    public string CardAccount
    {
        get => _card;
        set => Set(ref _card, value);
    }

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    /// <summary>
    /// The condition in words: suspended, without shifts, or the time of its latest shift.
    /// </summary>
    private string State(PosDevice d)
    {
        if (!d.IsActive) return Texts.Get("Pos.Device.Suspended");

        // Shifts match the device id ignoring case, and the one synced most recently wins; with no
        // match, FirstOrDefault yields null.
        var shift = Session.Kernel.Pos.Shifts
            .Where(s => string.Equals(s.DeviceId, d.Id, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.SyncedAtUtc)
            .FirstOrDefault();
        if (shift is null) return Texts.Get("Pos.Device.NoShifts");

        // Local time in a fixed invariant year/month/day hours:minutes pattern, isolated so it
        // reads correctly inside translated text.
        var when = shift.SyncedAtUtc.ToLocalTime().ToString(
            "yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return Texts.Format(
            shift.IsClosed ? "Pos.Device.LastClosed" : "Pos.Device.OpenSince", Display.Isolate(when));
    }

    protected override IEnumerable<PosDeviceRow> AllRows() => Session.Kernel.Pos.Devices
        .OrderBy(d => d.Id, StringComparer.Ordinal)
        .Select(d => new PosDeviceRow(d.Id, d.Name,
            Names.Location(Session, d.WarehouseId),
            Names.Account(Session, d.TreasuryAccount, d.TreasuryAccount),
            d.CardAccount is null ? "" : Names.Account(Session, d.CardAccount, d.CardAccount),
            State(d)));

    /// <summary>
    /// A query hits when the code contains it in any letter case, or when Has finds it in the name
    /// or warehouse text.
    /// </summary>
    protected override bool Matches(PosDeviceRow r, string q) =>
        r.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || Has(r.Name, q) || Has(r.Warehouse, q);

    /// <summary>
    /// Unlike the shift lookup in State, codes are compared exactly here, case included.
    /// </summary>
    protected override PosDeviceRow RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);

    protected override void Load(PosDeviceRow row)
    {
        var d = Session.Kernel.Pos.FindDevice(row.Code);
        Code = d.Id;
        Name = d.Name;
        WarehouseId = d.WarehouseId;
        TreasuryAccount = d.TreasuryAccount;
        CardAccount = d.CardAccount;
        IsActive = d.IsActive;
    }

    public string SuggestCode() => Session.PointOfSale.NextDeviceCode();

    protected override string NextCode() => SuggestCode();

    protected override string CurrentCode => Code;

    protected override void Clear()
    {
        Code = "";
        Name = "";
        // With no own warehouse this leaves WarehouseId null, and Persist then refuses to save.
        WarehouseId = Warehouses.FirstOrDefault()?.Value;
        TreasuryAccount = TreasuryText.Default(Session, Treasuries)?.Value;
        CardAccount = null;
        IsActive = true;
    }

    protected override string Persist()
    {
        // A missing warehouse stops the save before the command runs, while a missing treasury
        // account is sent as an empty string.
        if (WarehouseId is null) throw new DomainException(Texts.Get("Pos.Device.WarehouseRequired"));
        // A new register is sent with an empty code; the Id of the device the command returns
        // becomes this method's result.
        return SessionCommands.Do(Session, Session.PointOfSale.SavePosDevice,
            new PosDevice(IsNew ? "" : Code, Name, WarehouseId, TreasuryAccount ?? "", CardAccount, IsActive)
        ).Id;
    }
}
