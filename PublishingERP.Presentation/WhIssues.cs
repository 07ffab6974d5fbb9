using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// <b>Pending Issues</b> — the foreman's queue: goods that have not left the
/// warehouse.
///
/// Prepared rows carry their parcel count onto this row, so they are plainly
/// marked as waiting on the delivery man. A *Waiting* row needs picking
/// first, which the list offers with a single click.
/// </summary>
public sealed class WhPendingIssuesViewModel : PageViewModel
{
	public IReadOnlyList<DashboardTile> Tiles { get; private set; } = [];

	private readonly ErpSession _s;
	private readonly string? _warehouse;

	/// <summary>Opens the picking sheet of the selected issue — wired by
	/// <see cref="MainViewModel"/>, which owns the tabs.</summary>
	public Action<string>? OpenPick { get; set; }

	public WhPendingIssuesViewModel(ErpSession s, string? warehouse = null)
	{
		_s = s;
		_warehouse = warehouse;

		PrintPickList = new RelayCommand(() =>
		{
			if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
			this.PrintDocument(_s, () => PrintBuilder.PickList(_s, _selected.SourceId));
		});

		Deliver = new RelayCommand(() => Attempt(DoDeliver));
		Refresh = new RelayCommand(() => Attempt(Load));
		CancelPrepared = new RelayCommand(() => Attempt(DoCancel));
		PickSelected = new RelayCommand(() =>
		{
			if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
			OpenPick?.Invoke(_selected.SourceId);
		});

		Attempt(Load);
	}

	public RelayCommand PrintPickList { get; }
	public RelayCommand Deliver { get; }
	public RelayCommand CancelPrepared { get; }
	public RelayCommand PickSelected { get; }
	public RelayCommand Refresh { get; }

	public string Hint => Texts.Get("WhIssue.Pending.Hint");

	private IReadOnlyList<PendingIssueView> _rows = [];
	public IReadOnlyList<PendingIssueView> Rows { get => _rows; private set => Set(ref _rows, value); }

	private PendingIssueView? _selected;
	public PendingIssueView? Selected { get => _selected; set => Set(ref _selected, value); }

	private string _summary = "";
	public string Summary { get => _summary; private set => Set(ref _summary, value); }

	internal void Load()
	{
		var all = _s.Warehouse.Pending(_warehouse);
		Rows = all.Select(r => new PendingIssueView(
			r.Source.Id,
			r.Source.Number ?? "",
			Display.Date(r.Source.Date),
			IssueText.Party(_s, r.Source),
			DataText.Of(r.Source.Type.Name),
			r.Items.ToString(CultureInfo.InvariantCulture),
			Display.AsQuantity(r.Copies),
			r.State == IssueState.Prepared
				? Texts.Format("WhIssue.State.PreparedParcels",
					Display.Isolate(WarehouseOperations.ShippingOf(r.Issue!).Parcels.ToString(CultureInfo.InvariantCulture)))
				: IssueText.State(r.State),
			r.Issue?.Id,
			r.State == IssueState.Prepared,
			Names.Location(_s, r.LocationId))).ToList();

		// *Oldest waiting*: days since the date of the oldest source document
		// still in the queue.
		int oldest = all.Count == 0 ? 0 : _s.Today.DayNumber - all.Min(r => r.Source.Date).DayNumber;
		string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);
		Tiles =
		[
			new(Texts.Get("WhIssue.Tile.Pending"), N(all.Count(r => r.State == IssueState.Pending)), "", "Icon.Statements"),
			new(Texts.Get("WhIssue.Tile.Prepared"), N(all.Count(r => r.State == IssueState.Prepared)), "", "Icon.Deliver"),
			new(Texts.Get("WhIssue.Tile.Oldest"), Texts.Format("WhIssue.Days", N(oldest)), "", "Icon.Aging"),
		];
		// Tiles has a private setter with no change notification, so the binding has to be told
		// here.
		Raise(nameof(Tiles));

		Summary = Texts.Format("WhIssue.Pending.Summary", Rows.Count);
		// Selection is matched again by source id, because the rebuilt rows are new objects. If
		// the row has left the queue, the selection becomes null.
		if (_selected is { } sel) Selected = Rows.FirstOrDefault(r => r.SourceId == sel.SourceId);
	}

	/// <summary>
	/// Hands the prepared parcels over and, when a printer is set up, prints
	/// the issue note.
	/// </summary>
	private void DoDeliver()
	{
		// Only a prepared row has an issue to deliver or cancel; a Waiting row has to be picked
		// first.
		if (Selected is not { IsPrepared: true, IssueId: { } issueId })
			throw new DomainException(Texts.Get("WhIssue.ChoosePrepared"));
		var issue = SessionCommands.Do(_s, _s.Warehouse.DeliverIssue, issueId);
		// The queue is reloaded before the message and the print, so the delivered row is already
		// gone even if printing fails.
		Load();
		Info = Texts.Format("WhIssue.Delivered", Display.Isolate(issue.Number));
		// Printing happens only when a printer is set up; delivery does not depend on it.
		if (_s.Print is not null) this.PrintDocument(_s, () => PrintBuilder.IssueNote(_s, issue.Id));
	}

	private void DoCancel()
	{
		if (Selected is not { IsPrepared: true, IssueId: { } issueId })
			throw new DomainException(Texts.Get("WhIssue.ChoosePrepared"));
		SessionCommands.Do(_s, _s.Warehouse.CancelIssue, issueId);
		Load();
		Info = Texts.Get("WhIssue.CancelledPrep");
	}
}

/// <summary>One line of the picking sheet: what is required and how much of it has been scanned.</summary>
public sealed class PickLine : ObservableObject
{
	private readonly WhPickViewModel _owner;

	internal PickLine(WhPickViewModel owner, StockItem item, decimal required, string? bin)
	{
		_owner = owner;
		ItemId = item.Id;
		Name = Names.Of(item);
		Isbn = item.Isbn ?? "";
		Required = required;
		Bin = bin ?? "";
	}

	public string ItemId { get; }
	public string Code => Display.Isolate(ItemId);
	public string Name { get; }
	public string Isbn { get; }
	public string Bin { get; }
	internal decimal Required { get; }
	public string RequiredText => Display.AsQuantity(Required);

	private string _picked = "0";
	public string PickedText
	{
		get => _picked;
		set
		{
			// Set reports whether the value changed. Returning early stops a rewrite of the same
			// text from saving progress again through the owner.
			if (!Set(ref _picked, value ?? "")) return;
			Raise(nameof(StatusText));
			Raise(nameof(IsDone));
			_owner.Recalculate();
		}
	}

	/// <summary>
	/// Text that does not parse as a number counts as zero, so a typo reads as "not scanned" and
	/// never throws. A parsed value may still be negative or fractional.
	/// </summary>
	internal decimal Picked =>
		decimal.TryParse(Display.Western(PickedText).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal n) ? n : 0m;

	/// <summary>
	/// Only an exact match counts as done; picking over the required quantity is not done either.
	/// </summary>
	public bool IsDone => Picked == Required;

	public string StatusText =>
		Picked == Required ? "✓"
		: Picked == 0m ? Texts.Get("WhPick.NotScanned")
		: Picked < Required ? Texts.Format("WhPick.Short", Display.Isolate(Display.AsQuantity(Required - Picked)))
		: Texts.Format("WhPick.Over", Display.Isolate(Display.AsQuantity(Picked - Required)));
}

/// <summary>
/// <b>Picking</b> — the warehouse man's sheet against one warehouse issue:
/// what was required, and how much of it he has scanned.
///
/// Scanning is matching, not typing: the count goes up by one per scan, and
/// a code that is not on the document is refused with its name. *Confirm*
/// takes what was actually picked, with the parcels and carrier.
/// </summary>
public sealed class WhPickViewModel : PageViewModel
{
	// Scan progress is kept in memory, separate from the document's own
	// lines, which are only ever what was actually picked.
	//
	// Shared by *every* picker tab of the session, not one field on the view
	// model: the same pick may be open twice, and the scans belong to the
	// document, not to the tab they were made in.
	private static readonly ConditionalWeakTable<ErpSession, Dictionary<string, Dictionary<string, string>>> Progress = new();

	public ObservableCollection<PickLine> Lines { get; } = [];

	public IReadOnlyList<Choice<string>> Sources { get; }

	public RelayCommand Scan { get; }
	public RelayCommand Confirm { get; }

	public string Hint => Texts.Get("WhPick.Hint");

	private readonly ErpSession _s;
	private readonly string? _warehouse;
	private string? _source;

	public WhPickViewModel(ErpSession s, string? warehouse = null, string? sourceId = null)
	{
		_s = s;
		_warehouse = warehouse;

		Sources = s.Warehouse.Pending(warehouse)
			.Where(r => r.State == IssueState.Pending)
			.Select(r => new Choice<string>(r.Source.Id, Display.Isolate(r.Source.Number) + " — " + IssueText.Party(s, r.Source)))
			.ToList();

		Scan = new RelayCommand(() => Attempt(DoScan));
		Confirm = new RelayCommand(() => Attempt(DoConfirm));

		// An explicit sourceId is kept even when it is not among the waiting choices, such as a
		// document that is already prepared.
		_source = sourceId ?? Sources.FirstOrDefault()?.Value;
		Attempt(Load);
	}

	/// <summary>Which issue is in hand. Changing it reloads the sheet — what
	/// was already counted travels with the document, not with the window.</summary>
	public string? SourceId
	{
		get => _source;
		// Attempt(Load) runs only when the value actually changes.
		set { if (Set(ref _source, value)) Attempt(Load); }
	}

	private string _scan = "";
	/// <summary>What the man has typed or scanned so far.</summary>
	public string ScanText { get => _scan; set => Set(ref _scan, value ?? ""); }

	private string _parcels = "1";
	public string ParcelsText { get => _parcels; set => Set(ref _parcels, value ?? ""); }

	private string _carrier = "";
	public string Carrier { get => _carrier; set => Set(ref _carrier, value ?? ""); }

	private string _tracking = "";
	public string Tracking { get => _tracking; set => Set(ref _tracking, value ?? ""); }

	private string _summary = "";
	public string Summary { get => _summary; private set => Set(ref _summary, value); }

	public string Title
	{
		get
		{
			var issue = _source is not null ? _s.Kernel.Documents.Find(_source) : null;
			return issue is null
				? Texts.Get("Cmd.WhPick")
				: Texts.Format("WhPick.Title", Display.Isolate(issue.Number), IssueText.Party(_s, issue));
		}
	}

	private void Load()
	{
		Lines.Clear();
		Raise(nameof(Title));

		if (_source is not { } id || _s.Kernel.Documents.Find(id) is not { } issue)
		{
			Summary = Texts.Get("WhPick.NoneWaiting");
			return;
		}

		// Each line shows the bin it is shelved in at the location the issue
		// is taken from; lines are sorted by bin, and a line with no bin
		// sorts last.
		string? location = _s.Warehouse.IssueLocation(issue);
		// May be null when this document has never been scanned in this session; each line then
		// starts at "0".
		var held = Progress.GetOrCreateValue(_s).GetValueOrDefault(issue.Id);
		foreach (var (line, item, bin) in _s.Warehouse.Required(issue)
			.Select(r => (Required: r, Item: _s.Kernel.Inventory.FindItem(r.ItemId), Bin: location is null ? null : _s.Kernel.Inventory.BinOf(r.ItemId, location)))
			.OrderBy(x => x.Bin ?? "￿", StringComparer.Ordinal)
			.ThenBy(x => x.Item.Id, StringComparer.Ordinal))
			Lines.Add(new PickLine(this, item, line.Quantity, bin) { PickedText = held?.GetValueOrDefault(item.Id) ?? "0" });
		Recalculate();
	}

	internal void Recalculate()
	{
		// Progress for this document is replaced by a snapshot of every line on each
		// recalculation, so a line whose count is back at "0" still overwrites an older value.
		// Keys ignore case, matching the case-insensitive lookup in DoScan.
		if (_source is { } id) Progress.GetOrCreateValue(_s)[id] = Lines.ToDictionary(l => l.ItemId, l => l.PickedText, StringComparer.OrdinalIgnoreCase);
		Summary = Texts.Format("WhPick.Summary", Lines.Count(l => l.IsDone), Lines.Count);
	}

	private void DoScan()
	{
		string code = ScanText.Trim();
		// The box is cleared before the lookup, so a refused code does not stay behind to be
		// scanned again.
		ScanText = "";
		if (code.Length == 0) return;

		var item = WarehouseSearch.Exact(_s.Kernel.Inventory, code);
		// A code that exists in inventory but is not a line of this document is refused the same
		// way as an unknown code.
		var hit = item is null ? null : Lines.FirstOrDefault(l => string.Equals(l.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
		if (hit is null)
			throw new DomainException(Texts.Format("WhPick.NotOnDocument", Display.Isolate(code)));

		// Each scan adds exactly one to whatever count is in the box now, including a count typed
		// by hand. For example, "3" becomes "4".
		hit.PickedText = Display.AsQuantity(hit.Picked + 1m);
		Info = Texts.Format("WhPick.Scanned", hit.Name, Display.Isolate(hit.PickedText), Display.Isolate(hit.RequiredText));
	}

	/// <summary>
	/// Takes what has been picked onto the issue and prepares it with its
	/// parcels, carrier and tracking, then drops the scan progress: what is
	/// prepared is no longer awaiting a scan.
	/// </summary>
	private void DoConfirm()
	{
		if (_source is not { } id) throw new DomainException(Texts.Get("WhPick.NoneWaiting"));
		// NumberStyles.None accepts digits only: no sign, spaces or separators. A negative or
		// decimal count is refused here, but "0" is still accepted.
		if (!int.TryParse(Display.Western(ParcelsText).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parcels))
			throw new DomainException(Texts.Get("WhPick.ParcelsInvalid"));

		var picked = Lines.Select(l => new PickedLine(l.ItemId, l.Picked)).ToList();
		// Every line goes to PrepareIssue, including lines picked short or not at all, with what
		// was actually counted.
		SessionCommands.Do(_s, _s.Warehouse.PrepareIssue, id, picked,
			new IssueShipping(parcels, Carrier.Trim().Length == 0 ? null : Carrier.Trim(), Tracking.Trim().Length == 0 ? null : Tracking.Trim()));

		// Progress is dropped only after PrepareIssue has succeeded. If it throws, Attempt catches
		// the error and the scans stay in place for another try.
		Progress.GetOrCreateValue(_s).Remove(id);
		Info = Texts.Format("WhPick.Prepared", Display.Isolate(_s.Kernel.Documents.Find(id)?.Number), parcels);
	}
}

/// <summary>
/// <b>Issued</b> — the departures log: the delivery notes that actually left,
/// with their parcel count and carrier.
/// </summary>
public sealed class WhIssueLogViewModel : ReportViewModel
{
	private readonly string? _warehouse;

	public WhIssueLogViewModel(ErpSession s, string? warehouse = null)
		: base(s, "WhIssueLog")
	{
		_warehouse = warehouse;
		Start();
	}

	public override bool HasPeriod => true;

	protected override IReadOnlyList<ReportColumn> BuildColumns() =>
	[
		Col("Cmd.WhIssueNote", ReportCell.Code, 150, 1.6f),
		Col("WhIssue.Col.DeliveredOn", ReportCell.Date, 110, 1.1f),
		Col("WhIssue.Col.Source", ReportCell.Code, 150, 1.6f),
		Col("WhIssue.Col.Party", ReportCell.Text, 200, 2.2f),
		Col("WhIssue.Col.Parcels", ReportCell.Quantity, 80, 0.8f),
		Col("WhIssue.Col.Carrier", ReportCell.Text, 150, 1.5f),
		Col("WhIssue.Col.Tracking", ReportCell.Code, 130, 1.3f),
		Col("WhIssue.Col.By", ReportCell.Code, 100, 1f),
	];

	protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
	{
		var issues = S.Warehouse.Issued(_warehouse)
			.Select(d => (Issue: d, Date: IssueText.DeliveredOn(d)))
			.Where(x => (From is not { } f || x.Date >= f) && (To is not { } t || x.Date <= t))
			.Select(x => x.Issue)
			.ToList();

		var rows = issues.Select(d =>
		{
			var shipping = WarehouseOperations.ShippingOf(d);
			// The party and source come from the first reference that can still be found;
			// references that no longer resolve are skipped.
			var source = d.References.Select(r => S.Kernel.Documents.Find(r)).FirstOrDefault(x => x is not null);
			return (object?[])
			[
				d.Number, IssueText.DeliveredOn(d), source?.Number ?? "",
				source is null ? "" : IssueText.Party(S, source),
				(decimal)shipping.Parcels, shipping.Carrier ?? "", shipping.Tracking ?? "",
				d.Posted?.UserId ?? "",
			];
		}).ToList();

		return (rows, Texts.Format("WhIssue.Log.Summary", issues.Count));
	}
}

/// <summary>
/// <b>Undelivered</b> — goods still sitting at the warehouse, with the days
/// since each source document's date.
/// </summary>
public sealed class WhUndeliveredViewModel : ReportViewModel
{
	private readonly string? _warehouse;

	public WhUndeliveredViewModel(ErpSession s, string? warehouse = null)
		: base(s, "WhUndelivered")
	{
		_warehouse = warehouse;
		Start();
	}

	protected override IReadOnlyList<ReportColumn> BuildColumns() =>
	[
		Col("Col.Document", ReportCell.Code, 150, 1.6f),
		Col("Col.Date", ReportCell.Date, 100, 1.1f),
		Col("WhIssue.Col.Party", ReportCell.Text, 200, 2.2f),
		Col("Col.Location", ReportCell.Text, 160, 1.6f),
		Col("WhIssue.Col.Copies", ReportCell.Quantity, 90, 0.9f),
		Col("WhIssue.Col.State", ReportCell.Text, 150, 1.5f),
		Col("WhIssue.Col.Days", ReportCell.Quantity, 80, 0.8f),
	];

	protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
	{
		var pending = S.Warehouse.Pending(_warehouse);
		var rows = pending.Select(r =>
			(object?[])
			[
				r.Source.Number, r.Source.Date, IssueText.Party(S, r.Source), Names.Location(S, r.LocationId),
				(decimal)r.Copies, IssueText.State(r.State),
				(decimal)(S.Today.DayNumber - r.Source.Date.DayNumber),
			]).ToList();

		return (rows, Texts.Format("WhIssue.Pending.Summary", pending.Count));
	}
}
