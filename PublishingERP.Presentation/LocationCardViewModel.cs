/*
 * Backs the stock location card, which covers both own locations and consignment locations held by
 * a distributor. The grid rows come from AllRows. Each row joins a location with its partner's
 * name and the number of distinct items that have moves there. Selecting a row calls Load, which
 * fills the editable fields from the inventory record. Persist sends those fields to the
 * master-data save command and returns the saved location's Id. IsOwn and IsConsignment are two
 * views of one flag, and the kind written on save comes from that flag.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed class LocationCardViewModel : CardViewModel<LocationCardRow>
{
    private string _partner;
    private string _code = "";
    private string _name = "";
    private string _usage = "";
    private bool _own = true;
    public LocationCardViewModel(ErpSession session) : base(session)
    {
        // Only parties carrying the Distributor role can own a consignment location, so the partner
        // list is limited to them and sorted by ordinal code.
        Distributors = [.. Session.Kernel.Parties.All
            .Where(p => p.Roles.HasFlag(PartyRoles.Distributor))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new Choice<string>(p.Code, $"{p.Code} — {Names.Of(p)}"))];
        Reload();
        Clear();
    }
    protected override string OperationName => "SaveLocation";
    public override string FormTitle => IsNew ? Texts.Get("Card.Location.New") : Texts.Format("Card.Location.Edit", Code);
    public IReadOnlyList<Choice<string>> Distributors { get; }
    public string Hint => Texts.Get("Card.Location.Hint");

    public string Code { get => _code; set => Set(ref _code, value ?? ""); }
    public string Name { get => _name; set => Set(ref _name, value ?? ""); }
    public string PartnerCode { get => _partner; set => Set(ref _partner, value); }
    public string Usage { get => _usage; private set => Set(ref _usage, value); }
    /// <summary>
    /// Set reports whether the value changed, so IsConsignment is only announced on a real change;
    /// IsConsignment's setter routes through here to keep both bindings in step.
    /// </summary>
    public bool IsOwn { get => _own; set { if (Set(ref _own, value)) Raise(nameof(IsConsignment)); } }
    public bool IsConsignment { get => !_own; set => IsOwn = !value; }

    private string KindText(LocationKind k) =>
        Texts.Get(k == LocationKind.Own ? "Card.Location.Own" : "Card.Location.Consignment");
    /// <summary>
    /// Locations are ordered by ordinal Id. The last column counts distinct item Ids moved at the
    /// location, matched case-insensitively, so an item moved ten times counts once.
    /// </summary>
    protected override IEnumerable<LocationCardRow> AllRows() =>
        Session.Kernel.Inventory.Locations.OrderBy(l => l.Id, StringComparer.Ordinal)
        .Select(l => new LocationCardRow(l.Id, Names.Of(l), KindText(l.Kind),
            l.PartnerId == null ? "" : VoucherText.PartyName(Session, l.PartnerId),
            Session.Kernel.Inventory.Moves
                .Where(m => string.Equals(m.LocationId, l.Id, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.ItemId).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(System.Globalization.CultureInfo.InvariantCulture)));
    protected override bool Matches(LocationCardRow r, string q) =>
        r.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || Has(r.Name, q) || Has(r.Partner, q);
    /// <summary>
    /// Unlike the case-insensitive lookups elsewhere, this match is exact and case-sensitive on the
    /// code.
    /// </summary>
    protected override LocationCardRow? RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);
    protected override void Load(LocationCardRow row)
    {
        var l = Session.Kernel.Inventory.Location(row.Code);
        Code = l.Id; Name = l.Name; EnglishName = l.EnglishName ?? "";
        IsOwn = l.Kind == LocationKind.Own;
        PartnerCode = l.PartnerId;
        // This counts every move, not distinct items, so the card's usage text can differ from the
        // grid column: two moves of one item show 1 in the grid and 2 here.
        var moves = Session.Kernel.Inventory.Moves.Count(m => string.Equals(m.LocationId, l.Id, StringComparison.OrdinalIgnoreCase));
        Usage = moves == 0 ? Texts.Get("Card.Location.NoMoves") : Texts.Format("Card.Location.Moves", moves);
    }
    public string SuggestCode() => Session.MasterData.NextLocationCode();
    protected override string NextCode() => SuggestCode();
    protected override string CurrentCode => Code;
    protected override void Clear()
    {
        // Resetting to an own location with no partner keeps a new card from inheriting the
        // previous record's consignment partner.
        Code = ""; Name = EnglishName = ""; IsOwn = true; PartnerCode = null; Usage = "";
    }
    /// <summary>
    /// A new location is sent with an empty code and the saved Id is returned. The partner is sent
    /// only for consignment, so a partner still selected when switching to own is dropped.
    /// </summary>
    protected override string Persist() => SessionCommands.Do(Session, Session.MasterData.SaveLocation, new StockLocation(
        IsNew ? "" : Code, Name, IsOwn ? LocationKind.Own : LocationKind.Consignment, IsOwn ? null : PartnerCode,
        EnglishName)).Id;
}
