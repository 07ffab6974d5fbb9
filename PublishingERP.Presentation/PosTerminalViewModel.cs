/*
 * Drives a point-of-sale till through its stages: device choice, shift opening, selling, held
 * sales, returns, settings and shift closing. The till's local state is loaded from the store once
 * and written back through Save after changes, so a restart keeps it. That state holds the chosen
 * device, the open shift, its receipts, the numbers already synced, the held sales and the next
 * receipt number. Receipts are numbered per device and pushed to the cloud by Sync, which marks
 * them synced and clears the online flag when the cloud is unreachable. Most commands run through
 * Attempt, and the Do methods refuse bad input by throwing DomainException. A return against a
 * sale of the open shift is booked on the till, while a return against an older sale is booked
 * directly through the cloud.
 */
using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The point-of-sale screens: choose a device, open a shift, sell, return, close.</summary>
public sealed class PosTerminalViewModel : PageViewModel
{
    /// <summary>
    /// The business day a shift is closed on and a late return is booked on. The workstation
    /// supplies it; &lt;c&gt;null&lt;/c&gt; means the session's date.
    /// </summary>
    public Func<DateOnly>? BusinessDay { get; init; }

    /// <summary>
    /// The supplier is invoked on each call, so a clock-based supplier gives the day at the moment
    /// of closing or returning.
    /// </summary>
    private DateOnly Day() => BusinessDay?.Invoke() ?? _s.Today;

    /// <summary>Hands a receipt to whatever receipt printer this workstation has. Optional.</summary>
    public Action<PosPrintout>? PrintReceipt { get; set; }
    public Action? SignOutAction { get; set; }
    private RelayCommand? _signOut;
    /// <summary>
    /// Created on first read; does nothing when the shell has set no sign-out action.
    /// </summary>
    public RelayCommand SignOut => _signOut ??= new RelayCommand(() => SignOutAction?.Invoke());

    public string VersionText { get; init; } = "";

    private readonly ErpSession _s;
    private readonly UserAccount _user;
    private readonly IPosStore _store;
    /// <summary>
    /// The persisted till state, changed in place and written back through Save.
    /// </summary>
    private PosLocalState _state;
    /// <summary>
    /// The sale found by DoFindReturn, for DoConfirmReturn to refund against.
    /// </summary>
    private PosReceipt? _returnOf;
    /// <summary>
    /// The receipt last passed to Print, used by Reprint.
    /// </summary>
    private PosReceipt? _last;
    private RelayCommand? _showSell;
    private RelayCommand? _showHeld;
    private RelayCommand? _showSettings;
    private RelayCommand? _switchLanguage;
    private RelayCommand? _changeDevice;
    private RelayCommand? _testPrint;
    private RelayCommand? _reprint;
    /// <summary>
    /// Starts online. It is cleared by an unreachable cloud during Sync or closing, or by
    /// ConnectionChanged.
    /// </summary>
    private bool _online = true;
    public IReadOnlyList<PosItemView> Catalog { get; private set; } = [];
    public string TaxText { get; private set; } = "";
    public string NetText { get; private set; } = "";
    public IReadOnlyList<PosReturnLine> ReturnLines { get; private set; } = [];
    public string ReturnInfo { get; private set; } = "";

    public PosTerminalViewModel(ErpSession session, UserAccount user, IPosStore store)
    {
        _s = session; _user = user; _store = store;
        // Loaded before anything reads Device or Shift, since both come from this state.
        _state = store.Load();
        Cart = new ObservableCollection<PosCartLine>();
        ChooseDevice = new RelayCommand(() => Attempt(DoChooseDevice));
        OpenShift = new RelayCommand(() => Attempt(DoOpenShift));
        Scan = new RelayCommand(() => Attempt(DoScan));
        PayCash = new RelayCommand(() => Attempt(() => StartPay(false)));
        PayCard = new RelayCommand(() => Attempt(() => StartPay(true)));
        ConfirmPay = new RelayCommand(() => Attempt(DoConfirmPay));
        CancelPay = new RelayCommand(() => IsPaying = false);
        // Cart.Clear bypasses RemoveLine, so totals are recalculated here.
        ClearCart = new RelayCommand(() => { Cart.Clear(); Recalculate(); });
        // Entering return mode clears the previously typed receipt number and its rows.
        StartReturn = new RelayCommand(() => Attempt(() => { Stage = PosStage.Return; ReturnNumber = ""; ReturnLines = []; }));
        FindReturn = new RelayCommand(() => Attempt(DoFindReturn));
        ConfirmReturn = new RelayCommand(() => Attempt(DoConfirmReturn));
        BackToSell = new RelayCommand(() => { Error = null; Stage = PosStage.Sell; });
        // The count is cleared and CloseSummary raised, so the summary first shows totals with no
        // balance verdict.
        StartClose = new RelayCommand(() => Attempt(() => { Stage = PosStage.Close; CountedText = ""; Raise(nameof(CloseSummary)); }));
        CloseShift = new RelayCommand(() => Attempt(DoCloseShift));
        SyncNow = new RelayCommand(() => Attempt(() => Sync(quiet: false)));
        HoldSale = new RelayCommand(() => Attempt(DoHold));
        ResumeSale = new RelayCommand(() => Attempt(DoResume));

        // The devices this terminal may choose from: a device pinned to another warehouse is not
        // offered to it; an unrestricted terminal sees them all.
        var mine = user.RestrictedWarehouse();
        // Only active devices are offered, sorted by id with ordinal comparison so the order does
        // not depend on culture. The warehouse match ignores case.
        Devices = _s.Kernel.Pos.Devices
            .Where(d => d.IsActive && (mine is null ||
                string.Equals(d.WarehouseId, mine, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => d.Id, StringComparer.Ordinal)
            .Select(d => new Choice<string>(d.Id, $"{d.Id} — {d.Name} ({Names.Location(_s, d.WarehouseId)})"))
            .ToList();
        // Preselects the first offered device. With none offered it is null, and ChooseDevice
        // refuses.
        SelectedDevice = Devices.FirstOrDefault()?.Value;

        // The first screen follows the saved state: no device leads to device choice, a device
        // without a shift leads to opening, otherwise to selling. The field is set directly, so
        // the Stage setter's notifications are skipped during construction.
        _stage = Device is null ? PosStage.Device : Shift is null ? PosStage.Open : PosStage.Sell;
        // Stock figures need the saved device's warehouse.
        LoadCatalog();
        // A till restarted in mid-shift pushes any receipts left unsynced. The sync is quiet, so
        // an offline start raises no error.
        if (_stage == PosStage.Sell) Sync(quiet: true);
    }

    // ==== screens ====

    private PosStage _stage;
    public PosStage Stage
    {
        get => _stage;
        private set
        {
            // An unchanged stage raises nothing.
            if (!Set(ref _stage, value)) return;
            // These are the properties that depend on the stage or appear on one stage's screen. A
            // new property of that kind has to be added to this list, or the view will not refresh
            // it when the screen switches.
            foreach (var p in new[] { nameof(IsDeviceStage), nameof(IsOpenStage), nameof(IsSellStage),
                nameof(IsReturnStage), nameof(IsCloseStage), nameof(IsHeldStage), nameof(IsSettingsStage),
                nameof(IsSellRail), nameof(HeldRows), nameof(CanChangeDevice), nameof(DeviceInfo),
                nameof(WarehouseInfo), nameof(TreasuryInfo), nameof(CardInfo), nameof(WidthInfo) }) Raise(p);
            RaiseBar();
        }
    }

    public bool IsDeviceStage => Stage == PosStage.Device;
    public bool IsOpenStage => Stage == PosStage.Open;
    public bool IsSellStage => Stage == PosStage.Sell;
    public bool IsReturnStage => Stage == PosStage.Return;
    public bool IsCloseStage => Stage == PosStage.Close;
    public bool IsHeldStage => Stage == PosStage.Held;
    public bool IsSettingsStage => Stage == PosStage.Settings;
    /// <summary>
    /// The sell rail stays visible on the three stages that lead to and include selling.
    /// </summary>
    public bool IsSellRail => Stage is PosStage.Device or PosStage.Open or PosStage.Sell;
    public bool HasShift => Shift != null;

    /// <summary>The cashier can leave the sale in progress and come back to it.</summary>
    public RelayCommand ShowSell => _showSell ??= new RelayCommand(() =>
    {
        Error = null;
        // Returns to whichever stage the state calls for, so a till without a device or shift
        // lands on its setup screen.
        Stage = Device is null ? PosStage.Device : Shift is null ? PosStage.Open : PosStage.Sell;
    });
    public RelayCommand ShowHeld => _showHeld ??= new RelayCommand(() =>
    {
        Error = null;
        Info = null;
        Stage = PosStage.Held;
    });
    public RelayCommand ShowSettings => _showSettings ??= new RelayCommand(() =>
    {
        Error = null;
        Info = null;
        Stage = PosStage.Settings;
    });

    /// <summary>What the open shift has taken so far: sales less returns.</summary>
    public string ShiftTotalsText
    {
        get
        {
            // Empty when no shift is open.
            if (Shift == null) return "";
            // Counts sales and nets takings across cash and card, e.g. sales of 50 and 30 with one
            // return of 10 show 2 sales and 70.
            var sales = _state.Receipts.Where(r => r.Kind == PosReceiptKind.Sale).ToList();
            decimal total = sales.Sum(r => r.Cash + r.Card) -
                _state.Receipts.Where(r => r.Kind == PosReceiptKind.Return).Sum(r => r.Cash + r.Card);
            return Texts.Format("Pos.Bar.Totals", sales.Count, Shown0(total));
        }
    }

    /// <summary>
    /// Refreshes the status bar; called on stage changes and after each kept receipt.
    /// </summary>
    private void RaiseBar()
    {
        Raise(nameof(ShiftTotalsText)); Raise(nameof(HasShift)); Raise(nameof(ShiftText));
        Raise(nameof(ConnectionText));
    }
    public UpdatesViewModel? Updates { get; init; }
    public bool HasUpdates => Updates is not null;

    /// <summary>How the cashier changes the terminal's language; supplied by the shell.</summary>
    public Action<string>? ChangeLanguage { get; init; }

    /// <summary>The language button's two labels.</summary>
    public string LanguageText => Texts.Get(Texts.IsRightToLeft ? "Pos.Settings.Arabic" : "Pos.Settings.English");
    public string OtherLanguageText => Texts.Get(Texts.IsRightToLeft ? "Pos.Settings.English" : "Pos.Settings.Arabic");

    /// <summary>
    /// Toggles between English and Arabic based on the current text direction; does nothing without
    /// a ChangeLanguage handler.
    /// </summary>
    public RelayCommand SwitchLanguage => _switchLanguage ??= new RelayCommand(() => Attempt(() =>
        ChangeLanguage?.Invoke(Texts.IsRightToLeft ? "en" : "ar")));

    // Which device this terminal is and how it prints: the cashier must be able to tell at a glance.

    public string DeviceInfo => Device is { } d ? Display.Isolate(d.Id) + " — " + d.Name : "";
    public string WarehouseInfo => Device is { } d ? Names.Location(_s, d.WarehouseId) : "";
    public string TreasuryInfo => Device is { } d ? Names.Account(_s, d.TreasuryAccount, d.TreasuryAccount) : "";
    public string CardInfo => Device?.CardAccount is { } c ? Names.Account(_s, c, c) : Texts.Get("Pos.Device.NoCard");
    public string WidthInfo => Settings is { } x ? Texts.Format("Pos.Settings.WidthMm", x.ReceiptWidth) : "";

    /// <summary>Changing the device moves the till to another warehouse, so no shift may be open on it.</summary>
    public bool CanChangeDevice => _user.IsAdmin && Shift == null;
    /// <summary>
    /// The checks behind CanChangeDevice are repeated when the command runs.
    /// </summary>
    public RelayCommand ChangeDevice => _changeDevice ??= new RelayCommand(() => Attempt(() =>
    {
        if (!_user.IsAdmin) throw new DomainException(Texts.Get("Pos.Settings.DeviceAdminOnly"));
        if (Shift != null) throw new DomainException(Texts.Get("Pos.Settings.DeviceShiftOpen"));
        Stage = PosStage.Device;
    }));

    /// <summary>Prints a test page on the receipt printer.</summary>
    public RelayCommand TestPrint => _testPrint ??= new RelayCommand(() => Attempt(() =>
    {
        // Both the device and the POS settings are needed to lay out the test page.
        if (Device is not { } device || Settings is not { } settings)
            throw new DomainException(Texts.Get("Pos.Terminal.NoSettings"));
        var print = PrintReceipt ?? throw new DomainException(Texts.Get("Pos.Settings.NoPrinter"));
        // Printer failures other than DomainException are rewrapped as a domain error carrying the
        // printer's message.
        try { print(PosPrint.Test(_s, settings, device)); }
        catch (Exception e) when (e is not DomainException)
        {
            throw new DomainException(Texts.Format("Pos.Terminal.PrintFailed", e.Message));
        }
        // Reached only when printing did not throw.
        Info = Texts.Get("Pos.Settings.TestPrinted");
    }));

    // ==== state ====

    public PosSettings? Settings => _s.Kernel.Pos.Settings;
    /// <summary>
    /// Resolved from the saved id through the kernel on every read rather than cached.
    /// </summary>
    public PosDevice? Device => _state.DeviceId is { } id ? _s.Kernel.Pos.FindDevice(id) : null;
    public PosShift? Shift => _state.Shift;
    public IReadOnlyList<PosReceipt> Receipts => _state.Receipts;

    /// <summary>
    /// Receipts in the state whose numbers are not yet in the synced list.
    /// </summary>
    internal int PendingCount => _state.Receipts.Count(r => !_state.Synced.Contains(r.Number));

    public string DeviceText => Device is { } d ? Texts.Format("Pos.Bar.Device", d.Name, Names.Location(_s, d.WarehouseId)) : "";
    /// <summary>
    /// Opening time in local HH:mm. It is formatted with the invariant culture, so the digits do
    /// not follow the UI culture.
    /// </summary>
    public string ShiftText => Shift is { } sh
        ? Texts.Format("Pos.Bar.Shift", sh.OpenedAtUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), _user.DisplayName)
        : "";

    public bool IsOnline
    {
        get => _online;
        private set
        {
            // ConnectionText and OfflineTooLong both depend on this flag.
            if (Set(ref _online, value))
            {
                Raise(nameof(ConnectionText));
                Raise(nameof(OfflineTooLong));
            }
        }
    }

    public string ConnectionText
    {
        get
        {
            // Offline text shows the count of pending receipts. Online text shows the last
            // successful sync time, or a never-synced message.
            if (!IsOnline)
                return OfflineTooLong
                    ? Texts.Format("Pos.Bar.OfflineLong", PendingCount)
                    : Texts.Format("Pos.Bar.Offline", PendingCount);
            return _state.LastSyncUtc is { } t
                ? Texts.Format("Pos.Bar.Online", t.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))
                : Texts.Get("Pos.Bar.OnlineNever");
        }
    }

    /// <summary>A terminal with an open shift that has not reached the cloud for a day.</summary>
    public bool OfflineTooLong => !IsOnline && Shift != null &&
        _s.Clock.UtcNow - (_state.LastSyncUtc ?? Shift.OpenedAtUtc) > TimeSpan.FromHours(24);

    // ==== device screen ====

    public IReadOnlyList<Choice<string>> Devices { get; }
    public string? SelectedDevice { get; set; }
    public RelayCommand ChooseDevice { get; }

    private void DoChooseDevice()
    {
        // The choice is checked again against the kernel, and an id that is missing or inactive is
        // refused.
        if (SelectedDevice is not { } id || _s.Kernel.Pos.FindDevice(id) is not { IsActive: true })
            throw new DomainException(Texts.Get("Pos.Terminal.ChooseDevice"));
        // The device is saved before the catalogue is reloaded, because the reload reads the
        // device's warehouse for stock figures.
        _state.DeviceId = id;
        Save();
        LoadCatalog();
        Raise(nameof(DeviceText));
        // Always continues to shift opening.
        Stage = PosStage.Open;
    }

    // ==== open screen ====

    private string _opening = "";
    public string OpeningText
    {
        get => _opening;
        set => Set(ref _opening, value ?? "");
    }
    public RelayCommand OpenShift { get; }

    private void DoOpenShift()
    {
        var d = Device ?? throw new DomainException(Texts.Get("Pos.Terminal.ChooseDevice"));
        if (Settings is null) throw new DomainException(Texts.Get("Pos.Terminal.NoSettings"));
        // A blank opening float counts as zero. Negative or unreadable amounts are refused.
        if (!VoucherText.TryAmount(_opening.Trim().Length == 0 ? "0" : _opening, out var opening) || opening < 0)
            throw new DomainException(Texts.Get("Pos.Terminal.OpeningInvalid"));

        // One clock read serves the shift id and both time fields, so they match exactly.
        var now = _s.Clock.UtcNow;
        // Numbers are independent per device: the highest already on the cloud decides, then this terminal's own.
        var taken = _s.Kernel.Pos.Receipts.Where(r => string.Equals(r.DeviceId, d.Id, StringComparison.OrdinalIgnoreCase))
            .Select(r => int.TryParse(r.Number.AsSpan(d.Id.Length + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        // The text after the device id and one separator is parsed as plain digits. E.g. cloud
        // receipts D1-000041 and D1-000007 give 41, so a till counter at 12 moves to 42, while a
        // counter already at 50 stays at 50. A suffix that does not parse counts as 0.
        _state.NextNumber = Math.Max(_state.NextNumber, taken + 1);
        // The shift id is the device id, then -S, then the UTC open time as yyyyMMddHHmmss.
        _state.Shift = new PosShift($"{d.Id}-S{now:yyyyMMddHHmmss}", d.Id, now, _user.UserId,
            _s.Currency.Round(opening), now);
        // A new shift starts with empty receipt and synced lists.
        _state.Receipts.Clear();
        _state.Synced.Clear();
        // Saved before the stage change and the sync, so the new shift survives a restart even if
        // the sync throws.
        Save();
        Stage = PosStage.Sell;
        Raise(nameof(ShiftText));
        // Sends the shift, with no receipts yet, to the cloud at once. Offline, the quiet sync
        // only clears IsOnline, and the message below tells the cashier.
        Sync(quiet: true);
        if (!IsOnline) Info = Texts.Get("Pos.Terminal.OpenedOffline");
    }

    // ==== sell screen ====

    public ObservableCollection<PosCartLine> Cart { get; }
    public decimal Total { get; private set; }
    public string TotalText => Money(Total);
    public bool HasCart => Cart.Count > 0;

    /// <summary>
    /// Called by each cart line when its quantity or discount changes. Total and tax come from
    /// PosMath over the cart's receipt lines with the policy's default VAT rate, and net is their
    /// difference, e.g. total 115 with tax 15 shows net 100. Without POS settings the previous
    /// figures stay, but notifications are still raised.
    /// </summary>
    internal void Recalculate()
    {
        if (Settings is { } settings)
        {
            var lines = Cart.Select(l => l.Line).ToList();
            Total = PosMath.Total(lines, settings, _s.Kernel.Policy.DefaultVatRate, _s.Currency);
            var tax = PosMath.Tax(lines, settings, _s.Kernel.Policy.DefaultVatRate, _s.Currency);
            TaxText = Money(tax);
            NetText = Money(Total - tax);
        }
        // ChangeText is raised too, since the change due depends on Total.
        Raise(nameof(Total)); Raise(nameof(TotalText)); Raise(nameof(TaxText)); Raise(nameof(NetText)); Raise(nameof(HasCart)); RaiseChange();
    }

    internal void RemoveLine(PosCartLine line)
    {
        Cart.Remove(line);
        Recalculate();
    }

    /// <summary>
    /// An item already in the cart gains one unit instead of a second line. That line's setter
    /// already recalculates; the call below covers a new line and HasCart.
    /// </summary>
    private void Add(PosItemView? item)
    {
        if (item is null) return;
        var existing = Cart.FirstOrDefault(l => l.Item.Id == item.Id);
        if (existing != null) existing.Quantity += 1;
        else Cart.Add(new PosCartLine(this, item));
        Recalculate();
    }

    private string _scan = "";
    public string ScanText
    {
        get => _scan;
        // The scan box is also the shelf's search box, so each keystroke refilters Shown.
        set { if (Set(ref _scan, value ?? "")) Raise(nameof(Shown)); }
    }
    public RelayCommand Scan { get; }

    private void DoScan()
    {
        var code = _scan;
        // Emptied before the lookup, so the box is blank whether or not the code is found.
        ScanText = "";
        if (code.Trim().Length == 0) return;
        // An unknown code throws with the trimmed code in the message.
        Add(Find(code) ?? throw new DomainException(Texts.Format("Pos.Terminal.NotFound", Display.Isolate(code.Trim()))));
    }

    /// <summary>The sale's buyer: optional, stored on the receipt.</summary>
    private string _customer = "";
    public string CustomerName { get => _customer; set => Set(ref _customer, value ?? ""); }

    /// <summary>The decimal count is the currency's own, not a fixed two.</summary>
    internal string Money(decimal v) => Display.Money(v, _s.Currency.Decimals);
    /// <summary>
    /// Zero takes the invariant N format with the currency's decimal count, e.g. 0.000 for three
    /// decimals; other values go through Money.
    /// </summary>
    private string Shown0(decimal v) => v != 0 ? Money(v) : 0m.ToString("N" + _s.Currency.Decimals,
        System.Globalization.CultureInfo.InvariantCulture);
    private string _phone = "";
    public string CustomerPhone { get => _phone; set => Set(ref _phone, value ?? ""); }

    private bool _best;
    /// <summary>True when the shelf shows only this device's best sellers.</summary>
    public bool IsBestSelling
    {
        get => _best;
        // Both setters go through ShowBestSelling, so the two switch properties are never both
        // true.
        set => ShowBestSelling(value);
    }
    /// <summary>The other half of the same switch.</summary>
    public bool IsAll
    {
        get => !_best;
        set => ShowBestSelling(!value);
    }

    private void ShowBestSelling(bool best)
    {
        // An unchanged value raises nothing.
        if (_best == best) return;
        _best = best;
        Raise(nameof(IsBestSelling)); Raise(nameof(IsAll)); Raise(nameof(Shown));
    }

    /// <summary>
    /// The catalogue as the shelf shows it: everything, or, with best selling on, the books this
    /// device has sold most, counting the cloud's receipts and this till's own. The search text
    /// then filters by name, code or ISBN.
    /// </summary>
    public IReadOnlyList<PosItemView> Shown
    {
        get
        {
            IEnumerable<PosItemView> rows = Catalog;
            if (_best)
            {
                // Quantities sold per item id, counting cloud receipts plus this till's own,
                // limited to sales made on the current device. Returns are not subtracted.
                var sold = _s.Kernel.Pos.Receipts.Concat(_state.Receipts)
                    .Where(r => r.Kind == PosReceiptKind.Sale && Device is { } d &&
                                string.Equals(r.DeviceId, d.Id, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(r => r.Lines)
                    .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
                // At most 24 tiles, holding only catalogue items that sold here, ordered by
                // quantity sold. OrderByDescending is stable, so ties keep the catalogue's name
                // order.
                const int TileCount = 24;
                rows = rows.Where(i => sold.ContainsKey(i.Id))
                    .OrderByDescending(i => sold[i.Id])
                    .Take(TileCount);
            }
            // The search runs after the best-seller cut, so it filters within those tiles.
            string q = _scan.Trim();
            // The name match follows the current culture and the id match is ordinal. The ISBN
            // match ignores hyphens on both sides, so typing 9780 matches an ISBN stored as
            // 978-0-….
            return q.Length == 0 ? rows.ToList()
                : rows.Where(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                               || i.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                               || i.Isbn.Replace("-", "").Contains(q.Replace("-", ""), StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    private void LoadCatalog()
    {
        var inv = _s.Kernel.Inventory;
        var warehouse = Device?.WarehouseId;
        // Only active goods with a positive sale price, sorted by display name in the current
        // culture.
        Catalog = inv.Items
            .Where(i => StockItemKinds.IsGoods(i.Kind) && i.IsActive && i.SalePrice > 0)
            .OrderBy(i => Names.Of(i), StringComparer.CurrentCulture)
            .Select(i =>
            {
                string name = Names.Of(i);
                // Stock shown is that of the device's warehouse; with no device it shows zero.
                decimal have = warehouse == null ? 0 : inv.QuantityAt(i.Id, warehouse);
                // Declared first so the Add command's lambda can capture the record it belongs to.
                PosItemView view = null!;
                view = new PosItemView(i.Id, name, i.Isbn ?? "", i.SalePrice!.Value, Money(i.SalePrice!.Value),
                    Texts.Format("Pos.Item.Available", Display.AsQuantity(have)),
                    name.Length > 0 ? name[..1] : "?")
                {
                    Add = new RelayCommand(() => Attempt(() => Add(view))),
                    Cover = _s.Kernel.Covers.Of(i.Id)?.Url,
                };
                return view;
            }).ToList();
        // Shown depends on Catalog, so both are raised.
        Raise(nameof(Catalog)); Raise(nameof(Shown));
    }

    /// <summary>Exact code first, then ISBN (10 or 13 digits), then a name fragment.</summary>
    internal PosItemView? Find(string code)
    {
        var q = code.Trim();
        if (q.Length == 0) return null;
        // Keeps ASCII digits and X, the ISBN-10 check character, dropping hyphens and spaces.
        string Digits(string s) => new(s.Where(ch => char.IsAsciiDigit(ch) || ch is 'X' or 'x').ToArray());
        // Catalogue numbers are not case-sensitive.
        var digits = Digits(q).ToUpperInvariant();
        // The lookup tries four matches in order. First the catalogue number, ignoring case. Then
        // an ISBN whose digits equal the query's, when the query has at least 10. Then a 13-digit
        // query against a 10-digit ISBN, comparing the nine digits after the first three with the
        // ISBN-10's first nine, so check digits are ignored. Last, the first name containing the
        // text. E.g. 978-0-306-40615-7 gives 030640615, which matches ISBN 0-306-40615-2.
        return Catalog.FirstOrDefault(i => string.Equals(i.Id, q, StringComparison.OrdinalIgnoreCase))
            ?? Catalog.FirstOrDefault(i => digits.Length >= 10 && Digits(i.Isbn).ToUpperInvariant() == digits)
            ?? Catalog.FirstOrDefault(i => digits.Length == 13 && Digits(i.Isbn).Length == 10
                && digits[3..12] == Digits(i.Isbn)[..9])
            ?? Catalog.FirstOrDefault(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    // ==== cart actions ====

    public void ApplyDiscount(PosCartLine line, decimal percent)
    {
        Attempt(() =>
        {
            // A percent outside 0 to 100 is refused, including the -1 a cart line sends for
            // unreadable text.
            if (percent < 0 || percent > 100) throw new DomainException(Texts.Get("Pos.Terminal.DiscountInvalid"));
            var limit = Settings?.CashierDiscountLimit;
            // A cashier may go up to the settings' limit. With no limit set, any discount above
            // zero needs an admin. Admins skip the limit.
            if (!_user.IsAdmin && percent > (limit ?? 0))
                throw new DomainException(limit is null ? Texts.Get("Pos.Terminal.DiscountManager")
                    : Texts.Format("Pos.Terminal.DiscountLimit", limit.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
            // Stored as a money amount for the current quantity, e.g. 3 × 12.50 = 37.50 at 10%
            // gives 3.75. A later change of quantity does not rescale it.
            line.Discount = _s.Currency.Round(_s.Currency.Round(line.Quantity * line.Item.Price) * percent / 100);
        });
    }

    // ==== held sales ====

    public RelayCommand HoldSale { get; }
    public RelayCommand ResumeSale { get; }
    public int HeldCount => _state.HeldSales.Count;
    public string HeldText => Texts.Format("Pos.Terminal.Held", _state.HeldSales.Count);
    public bool HasHeld => _state.HeldSales.Count > 0;
    /// <summary>
    /// Newest first: the list is reversed so the latest held sale tops the screen. A sale stamped
    /// with the Unix epoch shows a dash for its time. Rows are rebuilt on each read, and each row's
    /// commands capture that exact held sale.
    /// </summary>
    public IReadOnlyList<PosHeldRow> HeldRows => _state.HeldSales
        .Select((h, i) => (h, i)).Reverse()
        .Select(x => new PosHeldRow(
            x.h.AtUtc == DateTime.UnixEpoch ? "—" : Display.Isolate(x.h.AtUtc.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)),
            Texts.Format("Pos.Held.Books", Display.AsQuantity(x.h.Lines.Sum(l => l.Quantity))),
            Settings is { } settings ? Money(PosMath.Total(x.h.Lines, settings, _s.Kernel.Policy.DefaultVatRate, _s.Currency)) : "",
            new RelayCommand(() => Attempt(() => DoResume(x.h))),
            new RelayCommand(() => Attempt(() => DoDiscard(x.h)))))
        .ToList();
    /// <summary>
    /// Refreshes every held-sales property after the list changes.
    /// </summary>
    private void RaiseHeld() { Raise(nameof(HeldCount)); Raise(nameof(HeldText)); Raise(nameof(HasHeld)); Raise(nameof(HeldRows)); }

    private void DoHold()
    {
        if (Cart.Count == 0) throw new DomainException(Texts.Get("Pos.Terminal.EmptyCart"));
        // Keeps the cart's receipt lines, so a held sale stores quantities, prices and discount
        // amounts, but not the item views.
        _state.HeldSales.Add(new PosHeldSale(_s.Clock.UtcNow, Cart.Select(l => l.Line).ToList()));
        // Saved before the cart is cleared.
        Save();
        Cart.Clear();
        Recalculate();
        RaiseHeld();
    }

    private void DoResume()
    {
        // Resumes the most recently held sale; does nothing when none is held.
        if (_state.HeldSales.Count > 0) DoResume(_state.HeldSales[^1]);
    }

    private void DoResume(PosHeldSale held)
    {
        // A sale already resumed or discarded is ignored, e.g. a row tapped twice.
        if (!_state.HeldSales.Remove(held)) return;
        Save();
        foreach (var l in held.Lines)
        {
            // A held line may point at a book that has since dropped off the shelf.
            if (Catalog.FirstOrDefault(i => string.Equals(i.Id, l.ItemId, StringComparison.OrdinalIgnoreCase)) is { } item)
            {
                // Held lines merge into the current cart. An item already there gains the held
                // quantity and keeps its own discount; otherwise a new line takes the held
                // quantity and discount. Each line takes the catalogue's current price, not the
                // held one.
                var existing = Cart.FirstOrDefault(c => c.Item.Id == item.Id);
                if (existing != null) existing.Quantity += l.Quantity;
                else Cart.Add(new PosCartLine(this, item) { Quantity = l.Quantity, Discount = l.Discount });
            }
        }
        Recalculate();
        RaiseHeld();
        // Without an open shift the stage stays as it was.
        if (Shift != null) Stage = PosStage.Sell;
    }

    private void DoDiscard(PosHeldSale held)
    {
        // A sale already resumed or discarded is ignored.
        if (!_state.HeldSales.Remove(held)) return;
        Save();
        RaiseHeld();
        Info = Texts.Get("Pos.Held.Discarded");
    }

    // ==== payment ====

    private bool _paying;
    public bool IsPaying { get => _paying; private set => Set(ref _paying, value); }
    public RelayCommand PayCash { get; }
    public RelayCommand PayCard { get; }
    public RelayCommand ConfirmPay { get; }
    public RelayCommand CancelPay { get; }
    public RelayCommand ClearCart { get; }

    private bool _payCard;
    /// <summary>
    /// The setter raises ChangeText, which is blank for card payments.
    /// </summary>
    public bool IsCardPayment { get => _payCard; private set { if (Set(ref _payCard, value)) RaiseChange(); } }

    private string _tendered = "";
    public string TenderedText { get => _tendered; set { if (Set(ref _tendered, value ?? "")) RaiseChange(); } }
    private string _cardPart = "";
    public string CardPartText { get => _cardPart; set { if (Set(ref _cardPart, value ?? "")) RaiseChange(); } }

    public string ChangeText
    {
        get
        {
            if (IsCardPayment) return "";
            var cash = Amount(_tendered);
            var card = Amount(_cardPart);
            // Tendered cash plus any card part, less the total, shown only when cash is positive
            // and the two cover the total. E.g. total 47, card 20 and tendered 30 show 3.
            return cash > 0 && cash + card >= Total ? Money(cash + card - Total) : "";
        }
    }

    private void RaiseChange() => Raise(nameof(ChangeText));

    /// <summary>
    /// Unreadable text counts as zero.
    /// </summary>
    private static decimal Amount(string text) => VoucherText.TryAmount(text, out var x) ? x : 0;

    private void StartPay(bool card)
    {
        if (Cart.Count == 0) throw new DomainException(Texts.Get("Pos.Terminal.EmptyCart"));
        // Card payment needs a card account on the device.
        if (card && Device?.CardAccount == null) throw new DomainException(Texts.Get("Pos.Terminal.NoCard"));
        IsCardPayment = card;
        // Cash tendering is filled with the exact total in invariant format, so the change starts
        // at zero.
        TenderedText = card ? "" : Total.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CardPartText = "";
        IsPaying = true;
    }

    private void DoConfirmPay()
    {
        var device = Device!;
        var shift = Shift ?? throw new DomainException(Texts.Get("Pos.Terminal.NoShift"));
        decimal card;
        decimal cash;
        // Card payment puts the whole total on card. Cash payment may be split: the card part must
        // lie between 0 and the total, and tendered cash plus card must cover the total. Only
        // Total − card is recorded as cash, the excess being change. E.g. total 47, card 20 and
        // tendered 30 record cash 27 and card 20.
        if (IsCardPayment)
        {
            card = Total; cash = 0;
        }
        else
        {
            card = Amount(_cardPart);
            if (card < 0 || card > Total) throw new DomainException(Texts.Get("Pos.Terminal.CardPartInvalid"));
            if (card > 0 && device.CardAccount == null) throw new DomainException(Texts.Get("Pos.Terminal.NoCard"));
            if (Amount(_tendered) + card < Total) throw new DomainException(Texts.Get("Pos.Terminal.TenderedShort"));
            cash = Total - card;
        }

        // NextNumber advances the counter here, and Keep's Save persists the new counter along
        // with the receipt.
        var receipt = new PosReceipt(NextNumber(device), shift.Id, device.Id, _s.Clock.UtcNow,
            PosReceiptKind.Sale, null, Cart.Select(l => l.Line).ToList(), cash, card, _user.UserId,
            _customer.Trim() is { Length: > 0 } customer ? customer : null,
            _phone.Trim() is { Length: > 0 } phone ? phone : null);
        // Kept and saved before printing and syncing, so a failed print or sync does not lose the
        // sale.
        Keep(receipt);
        // Read before the cart is cleared and Recalculate resets Total.
        var change = ChangeText;
        Cart.Clear();
        CustomerName = CustomerPhone = "";
        IsPaying = false;
        Recalculate();
        // Print records the receipt for reprint and holds back any printer error until
        // ShowPrintError, after the success message is set.
        Print(receipt);
        Sync(quiet: true);
        Info = change.Length > 0
            ? Texts.Format("Pos.Terminal.SoldChange", Display.Isolate(receipt.Number), change)
            : Texts.Format("Pos.Terminal.Sold", Display.Isolate(receipt.Number));
        ShowPrintError();
    }

    /// <summary>
    /// Device id, a dash and the counter padded to six digits, e.g. D1-000042. The counter is
    /// post-incremented, so afterwards it points at the next free number.
    /// </summary>
    private string NextNumber(PosDevice device) => $"{device.Id}-{_state.NextNumber++:000000}";

    /// <summary>
    /// Every local receipt passes through here: it is added, saved, and the status bar is
    /// refreshed.
    /// </summary>
    private void Keep(PosReceipt receipt)
    {
        _state.Receipts.Add(receipt);
        Save();
        RaiseBar();
        // With the best-sellers shelf on, every sale may reorder it.
        if (_best) Raise(nameof(Shown));
    }

    // ==== returns ====

    private string _returnNumber = "";
    public string ReturnNumber { get => _returnNumber; set => Set(ref _returnNumber, value ?? ""); }

    /// <summary>Returns this till has already made against one of its own receipts.</summary>
    private IEnumerable<PosReceipt> LocalReturnsOf(string number)
        => _state.Receipts.Where(r => r.Kind == PosReceiptKind.Return &&
            string.Equals(r.ReturnOf, number, StringComparison.OrdinalIgnoreCase));

    private void DoFindReturn()
    {
        var number = _returnNumber.Trim();
        // A sale of this shift is looked up on the till first, then on the cloud.
        var inShift = _state.Receipts.FirstOrDefault(r =>
            r.Kind == PosReceiptKind.Sale && string.Equals(r.Number, number, StringComparison.OrdinalIgnoreCase));
        // Only Sale receipts qualify, so a return's own number is not found.
        var original = inShift
            ?? (_s.Kernel.Pos.FindReceipt(number) is { Kind: PosReceiptKind.Sale } found ? found : null)
            ?? throw new DomainException(Texts.Format("Pos.Terminal.ReceiptNotFound", Display.Isolate(number)));
        _returnOf = original;
        // Quantities already returned per item. For a sale of this shift they come from the till's
        // own returns; for an older sale, from the cloud's.
        var returned = (inShift is null ? _s.Kernel.Pos.Receipts.Where(r => r.Kind == PosReceiptKind.Return &&
                string.Equals(r.ReturnOf, number, StringComparison.OrdinalIgnoreCase))
            : LocalReturnsOf(number))
            .SelectMany(r => r.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
        // Each row carries the sold line and the quantity still returnable, e.g. 5 sold with 2
        // returned leaves 3. Fully returned lines are dropped, and the name falls back to the item
        // id when the item is not found.
        ReturnLines = original.Lines.Select(l => new PosReturnLine(l, l.Quantity - returned.GetValueOrDefault(l.ItemId),
            _s.Kernel.Inventory.FindItem(l.ItemId) is { } i ? Names.Of(i) : l.ItemId))
            .Where(l => l.Left > 0).ToList();
        Raise(nameof(ReturnLines));
        ReturnInfo = Texts.Format(inShift is null ? "Pos.Return.AfterClose" : "Pos.Return.InShift",
            Display.Isolate(original.Number), original.AtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        Raise(nameof(ReturnInfo));
        // Rows and info are raised before this throw, so the screen still shows which receipt was
        // found.
        if (ReturnLines.Count == 0) throw new DomainException(Texts.Format("Pos.Terminal.NothingLeft", Display.Isolate(original.Number)));
    }

    private void DoConfirmReturn()
    {
        var original = _returnOf ?? throw new DomainException(Texts.Get("Pos.Terminal.FindReceiptFirst"));
        var device = Device!;
        var lines = new List<(PosReturnLine Row, decimal Qty)>();
        foreach (var row in ReturnLines)
        {
            // Blank rows are skipped. A filled row must hold a positive amount no greater than
            // what is left.
            if (row.QuantityText.Trim().Length == 0) continue;
            if (!VoucherText.TryAmount(row.QuantityText, out var qty) || qty <= 0 || qty > row.Left)
                throw new DomainException(Texts.Format("Pos.Terminal.ReturnQuantity", row.Name, row.LeftText));
            lines.Add((row, qty));
        }
        if (lines.Count == 0) throw new DomainException(Texts.Get("Pos.Terminal.ReturnEmpty"));

        // Each returned line keeps the sold unit price and a proportional share of the sold
        // discount, e.g. 4 sold with 8.00 discount and 1 returned carries 2.00.
        var returnLines = lines.Select(c => new PosReceiptLine(c.Row.Sold.ItemId, c.Qty,
            c.Row.Sold.UnitPrice, _s.Currency.Round(c.Row.Sold.Discount * c.Qty / c.Row.Sold.Quantity))).ToList();
        // The refund total follows the same PosMath rules as the sale.
        var amount = PosMath.Total(returnLines, Settings!, _s.Kernel.Policy.DefaultVatRate, _s.Currency);

        // A sale of this shift is returned on the till and sent with the next sync;
        // an older one is returned through the cloud.
        PosReceipt receipt;
        if (_state.Receipts.Contains(original))
        {
            var earlier = LocalReturnsOf(original.Number).ToList();
            // An earlier return paid in notes came out of the drawer: the remainder, never the whole sale.
            var cashLeft = original.Cash - earlier.Sum(x => x.Cash);
            // The cash refund is capped at the sale's cash less earlier cash refunds, and the rest
            // goes to card. E.g. sale cash 30 and card 20 with an earlier cash return of 25: a
            // refund of 15 pays 5 in cash and 10 by card.
            decimal cash = Math.Min(amount, cashLeft);
            receipt = new PosReceipt(NextNumber(device), Shift!.Id, device.Id, _s.Clock.UtcNow, PosReceiptKind.Return,
                original.Number, returnLines, cash, amount - cash, _user.UserId);
            Keep(receipt);
            Sync(quiet: true);
        }
        else
        {
            // A sale paid wholly by card is refunded to card. Otherwise the cloud's booked total
            // is refunded in cash.
            var cardRefund = original.Cash == 0;
            var number = NextNumber(device);
            Save(); // a restart while the cloud sleeps must not re-issue this number
            // If this throws, no receipt exists yet, but the number has already been saved, so a
            // retry takes the next one.
            var booked = SessionCommands.Do(_s, _s.PointOfSale.ReturnReceipt, new PosLateReturn(number, device.Id, original.Number,
                _s.Clock.UtcNow, returnLines.Select(l => new SalesReturnLine(l.ItemId, l.Quantity)).ToList(),
                cardRefund, _user.UserId, Day()));
            // The amount is what the cloud booked; the receipt keeps the booked document's id.
            receipt = new PosReceipt(number, original.ShiftId, device.Id, _s.Clock.UtcNow, PosReceiptKind.Return,
                original.Number, returnLines, cardRefund ? 0 : booked.Total, cardRefund ? booked.Total : 0,
                _user.UserId, null, null, booked.Id);
        }
        // The late-return receipt is printed but not added to the till's receipts, so it is
        // neither synced nor counted in shift totals.
        Print(receipt);
        _returnOf = null;
        ReturnLines = [];
        Raise(nameof(ReturnLines));
        // Both paths end back on the sell screen with the lookup cleared.
        Stage = PosStage.Sell;
        Info = Texts.Format("Pos.Terminal.Returned", Display.Isolate(receipt.Number), Money(receipt.Cash + receipt.Card));
        ShowPrintError();
    }

    // ==== sync and closing ====

    /// <param name="quiet">No message on success, and an unreachable cloud is not reported.</param>
    internal void Sync(bool quiet)
    {
        // Nothing is sent without an open shift.
        if (Shift is not { } shift) return;
        // Every receipt not yet marked synced is sent together with the shift.
        var pending = _state.Receipts.Where(r => !_state.Synced.Contains(r.Number)).ToList();
        try
        {
            SessionCommands.Do(_s, _s.PointOfSale.SyncShift, shift, (IReadOnlyList<PosReceipt>)pending);
            // Marked synced only after the cloud call returns.
            _state.Synced.AddRange(pending.Select(r => r.Number));
            _state.LastSyncUtc = _s.Clock.UtcNow;
            Save();
            IsOnline = true;
            if (!quiet) Info = Texts.Get("Pos.Terminal.Synced");
        }
        catch (CloudException e) when (e.Failure == CloudFailure.Unreachable)
        {
            // Only an unreachable cloud is caught. A quiet sync just marks the till offline; a
            // loud one rethrows. Other failures propagate either way.
            IsOnline = false;
            if (!quiet) throw;
        }
        Raise(nameof(ConnectionText));
    }

    /// <summary>The workstation reports the connection; syncing after it is always quiet.</summary>
    public void ConnectionChanged(bool online)
    {
        // Coming online triggers a quiet sync; going offline only updates the flag.
        IsOnline = online;
        if (online) Attempt(() => Sync(quiet: true)); // coming back online flushes the queue
    }

    /// <summary>Catalogue, prices or warehouse changed on the cloud: rebuild the shelf.</summary>
    public void DataChanged() => LoadCatalog();

    private string _counted = "";
    public string CountedText
    {
        get => _counted;
        set { if (Set(ref _counted, value ?? "")) Raise(nameof(CloseSummary)); }
    }
    public string CloseSummary
    {
        get
        {
            if (Shift is not { } shift) return "";
            var sales = _state.Receipts.Where(r => r.Kind == PosReceiptKind.Sale).ToList();
            var returns = _state.Receipts.Where(r => r.Kind == PosReceiptKind.Return).ToList();
            // Expected drawer cash is the opening float plus cash sales less cash refunds, since
            // card takings never reach the drawer. E.g. float 100, cash sales 250 and cash returns
            // 20 expect 330, and a count of 325 shows short by 5.
            var cash = sales.Sum(r => r.Cash) - returns.Sum(r => r.Cash);
            var card = sales.Sum(r => r.Card) - returns.Sum(r => r.Card);
            var expected = shift.OpeningCash + cash;
            var text = Texts.Format("Pos.Close.Summary", sales.Count, returns.Count, Shown0(cash), Shown0(card), Shown0(shift.OpeningCash), Shown0(expected));
            // A verdict is added only for a count that is not blank and can be read.
            if (VoucherText.TryAmount(_counted, out var counted) && _counted.Trim().Length > 0)
                text = text + " " + (counted == expected ? Texts.Get("Pos.Close.Balanced")
                    : Texts.Format(counted < expected ? "Pos.Close.Short" : "Pos.Close.Over", Money(Math.Abs(counted - expected))));
            return text;
        }
    }
    public RelayCommand StartReturn { get; }
    public RelayCommand FindReturn { get; }
    public RelayCommand ConfirmReturn { get; }
    public RelayCommand BackToSell { get; }
    public RelayCommand StartClose { get; }
    public RelayCommand CloseShift { get; }
    public RelayCommand SyncNow { get; }

    private void DoCloseShift()
    {
        var shift = Shift ?? throw new DomainException(Texts.Get("Pos.Terminal.NoShift"));
        // The count must be a non-blank, readable amount of at least zero.
        if (_counted.Trim().Length == 0 || !VoucherText.TryAmount(_counted, out var counted) || counted < 0)
            throw new DomainException(Texts.Get("Pos.Terminal.CountedInvalid"));

        Document? voucher;
        try
        {
            // The cloud books the closing from the shift and all its local receipts. A null
            // voucher gives the closed-empty message.
            voucher = SessionCommands.Do(_s, _s.PointOfSale.CloseShift,
                new PosShiftClosing(shift, _state.Receipts, Day(), _s.Currency.Round(counted), _s.Clock.UtcNow));
        }
        catch (CloudException e) when (e.Failure == CloudFailure.Unreachable)
        {
            // Closing needs the cloud: the terminal is offline, and the cashier is told so in words.
            IsOnline = false; Raise(nameof(ConnectionText));
            // An unreachable cloud leaves the shift open on the till.
            throw new DomainException(Texts.Get("Pos.Terminal.CloseOffline"));
        }
        var done = Texts.Format(voucher is null ? "Pos.Terminal.ClosedEmpty" : "Pos.Terminal.Closed", Display.Isolate(shift.Id), Display.Isolate(voucher?.Number));

        // The shift is booked: the till starts empty.
        _state.Shift = null;
        // Local state is reset only after the cloud accepted the closing, and LastSyncUtc counts
        // the closing as a sync.
        _state.Receipts.Clear();
        _state.Synced.Clear();
        _state.LastSyncUtc = _s.Clock.UtcNow;
        Save();
        // Clears the last float, ready for the next opening.
        OpeningText = "";
        Raise(nameof(ShiftText));
        Stage = PosStage.Open;
        Info = done;
    }

    /// <summary>
    /// Writes the whole local state to the store.
    /// </summary>
    private void Save() => _store.Save(_state);

    // ==== printing ====

    /// <summary>The last receipt, re-printable until the next one.</summary>
    public RelayCommand Reprint => _reprint ??= new RelayCommand(() => Attempt(ReprintLast));
    private void ReprintLast()
    {
        // Does nothing before the first receipt.
        if (_last is { } r) { Print(r); ShowPrintError(); }
    }
    /// <summary>Whether the last receipt can be printed again.</summary>
    public bool HasLast => _last is not null;
    private void Print(PosReceipt r)
    {
        // Recorded as last before the printer check, so Reprint stays available even when nothing
        // printed.
        _last = r;
        Raise(nameof(HasLast));
        // No printer or no settings: nothing to print.
        if (PrintReceipt is null || Settings is not { } settings) return;
        // Only non-domain printer errors are held back; a DomainException from printing propagates
        // to the caller.
        try { PrintReceipt(PosPrint.Receipt(_s, r, settings, Device)); }
        catch (Exception e) when (e is not DomainException)
        {
            // A later failure overwrites an earlier one that was never shown.
            _printError = Texts.Format("Pos.Terminal.PrintFailed", e.Message);
        }
    }

    private string? _printError;
    private void ShowPrintError()
    {
        // The held error is shown once, then cleared.
        if (_printError == null) return;
        Error = _printError;
        _printError = null;
    }
}
