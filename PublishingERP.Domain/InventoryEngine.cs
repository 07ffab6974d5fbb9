using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// محرّك المخزون: حركات واردة وصادرة وتحويل بين مواقع وتكلفة متوسّطة وقيمة مخزون.
/// </summary>
/// <remarks>
/// تكلفة الحركة تُحسب بطريقة **المتوسّط**:
///  - التكلفة المتوسّطة تُحسب بدقّة كسر **أعلى من** دقّة العملة
///    (<see cref="AveragePrecision"/> خانة)؛ أي أنها لا تُقرَّب إلى هللة، فبقايا الكسور
///    لا تتراكم في المتوسّط مهما كثرت الحركات.
///  - كلفة الحركة نفسها (الصرف بالقيمة المتوسّطة) تُقرَّب عند تسجيلها دائمًا بدقّة العملة.
///  - صرف آخر قطعة من الصنف يسوّي المبلغ **صفرًا لا غير**: لا يبقى رصيد قيمة بلا رصيد
///    كمية.
///  - التحويل بين المواقع لا يغيّر القيمة وإنما يغيّر موقع المخزن فقط.
/// </remarks>
public sealed class InventoryEngine : ITransactional, IChangeTracking
{
    private readonly AuditContext _audit;

    /// <summary>عدد الحركات المقبولة (المحمَّلة وما قُبل بعدها) — الإضافة إليها في AcceptChanges لا في الالتقاط، حتى لا تُفقَد حركة وُلدت أثناء المعاملة.</summary>
    private int _acceptedMoves;

    /// <summary>دقّة التكلفة المتوسّطة (عدد خانات الكسر).</summary>
    public const int AveragePrecision = 10;

    /// <summary>السجل الأصلي للحركات.</summary>
    private readonly List<StockMove> _moves = new();

    /// <summary>الأصناف المسجَّلة — الردمك إلزامي لكل صنف عدا الخامات. الصنف غير المسجَّل
    /// ممنوع من الحركات (<see cref="EnsureItem"/>).</summary>
    private readonly Dictionary<string, StockItem> _items = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StockLocation> _locations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>رصيد كل صنف: الكمية والقيمة، مفهرس بالرمز. القيمة يضبطها المحرّك بتقريب العملة
    /// مع تسوية الصفر عند صرف آخر القطعة.</summary>
    private readonly Dictionary<string, (decimal Quantity, decimal Value)> _itemTotals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>الأرصدة المقبولة (المحمَّلة والمقبولة بعد الحفظ) للكشف عن التغيير. مفهرسة بالرمز.</summary>
    private readonly Dictionary<string, (decimal Quantity, decimal Value)> _acceptedTotals = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>لقطتا الأصناف والمواقع المقبولتان (للكشف عن التغيير). مفهرستان بالرمز.</summary>
    private Dictionary<string, StockItem> _acceptedItems = new(StringComparer.OrdinalIgnoreCase);

    private Dictionary<string, StockLocation> _acceptedLocations = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>موقع الصنف (الرف) لكل (موقع مخزني، صنف).
    /// المفتاح locationId + "\x1F" + itemId.</summary>
    private readonly Dictionary<string, ItemBin> _bins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>اللقطة المقبولة من مواقع الأصناف (للكشف عن التغيير).</summary>
    private Dictionary<string, ItemBin> _acceptedBins = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>العملة التي يُقوَّم بها المخزون المسجَّل في الدفتر — لا رقمًا ثابتًا في الكود.</summary>
    public Currency ValuationCurrency { get; }

    public InventoryEngine(Currency valuationCurrency, AuditContext audit)
    {
        ValuationCurrency = valuationCurrency;
        _audit = audit;
    }

    /// <summary>الحركات بترتيب التسجيل.</summary>
    public IReadOnlyList<StockMove> Moves => _moves;

    /// <summary>الأصناف المسجَّلة.</summary>
    public IReadOnlyCollection<StockItem> Items => _items.Values;

    /// <summary>مواقع التخزين المسجَّلة.</summary>
    public IReadOnlyCollection<StockLocation> Locations => _locations.Values;

    /// <summary>مفتاح موقع الصنف: رمز الموقع ورمز الصنف بعد التشذيب.</summary>
    private static string BinKey(string locationId, string itemId) => locationId.Trim() + "\x1F" + itemId.Trim();

    /// <summary>موقع الصنف في موقع مخزني بعينه، أو <c>null</c> إن لم يُسجَّل.</summary>
    public string? BinOf(string itemId, string locationId)
    {
        // An entry holding an empty bin counts as unset, so SetBin with an empty or whitespace
        // value clears a bin without removing its key.
        return _bins.TryGetValue(BinKey(locationId, itemId), out var b) && b.Bin.Length > 0 ? b.Bin : null;
    }

    /// <summary>كل مواقع الأصناف المسجَّلة غير الفارغة.</summary>
    public IEnumerable<ItemBin> Bins => _bins.Values.Where(b => b.Bin.Length > 0);

    /// <summary>يسجّل موقع الصنف في موقع مخزني بعينه. يُتحقَّق من وجود الموقع والصنف،
    /// ومن طول موقع الصنف.</summary>
    public void SetBin(string locationId, string itemId, string bin)
    {
        var location = Location(locationId);
        var item = FindItem(itemId) ?? throw new DomainException($"صنف غير معرّف: {itemId}");
        var val = (bin ?? "").Trim();
        if (val.Length > 30) throw new DomainException($"موقع الصنف {item.Id} أطول من 30 حرفًا: {val}");
        _bins[BinKey(location.Id, item.Id)] = new ItemBin(location.Id, item.Id, val);
    }

    internal void LoadBins(IEnumerable<ItemBin> bins)
    {
        foreach (var b in bins) _bins[BinKey(b.LocationId, b.ItemId)] = b;
        _acceptedBins = new Dictionary<string, ItemBin>(_bins, StringComparer.OrdinalIgnoreCase);
    }

    public StockItem? FindItem(string id) => _items.GetValueOrDefault(id);

    internal void PutItem(StockItem item) => _items[item.Id] = item;

    public StockLocation? FindLocation(string id) => _locations.GetValueOrDefault(id);

    internal void PutLocation(StockLocation location) => _locations[location.Id] = location;

    internal void AcceptItems()
    {
        _acceptedItems = new Dictionary<string, StockItem>(_items, StringComparer.OrdinalIgnoreCase);
        _acceptedLocations = new Dictionary<string, StockLocation>(_locations, StringComparer.OrdinalIgnoreCase);
    }

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // Items and locations are compared by reference or record equality against the accepted
        // snapshot, so a replaced entry with equal contents is not reported.
        changes.Items.AddRange(_items.Values.Where(i => !_acceptedItems.TryGetValue(i.Id, out var acc) || acc != i));   // أُضيف أو أُبدِل
        changes.Locations.AddRange(_locations.Values.Where(l => !_acceptedLocations.TryGetValue(l.Id, out var acc) || acc != l));
        foreach (var (k, b) in _bins)
        {
            // A key with no accepted entry is reported only when it holds a non-empty bin; a bin
            // set and then cleared before saving is never emitted.
            var changed = _acceptedBins.TryGetValue(k, out var u) ? u != b : b.Bin.Length > 0;
            if (changed) changes.Bins.Add(b);
        }
        // Unsaved moves are those past the accepted count; each is paired with its one-based
        // position in the ledger as its sequence number.
        for (var i = _acceptedMoves; i < _moves.Count; i++)
            changes.Moves.Add(((long)(i + 1), _moves[i]));
        foreach (var (k, t) in _itemTotals)
        {
            if (!_acceptedTotals.TryGetValue(k, out var acc) || acc.Quantity != t.Quantity || acc.Value != t.Value)
                changes.ItemTotals.Add((k, t.Quantity, t.Value));
        }
    }

    void IChangeTracking.AcceptChanges()
    {
        AcceptItems();
        _acceptedBins = new Dictionary<string, ItemBin>(_bins, StringComparer.OrdinalIgnoreCase);
        // The accepted count is taken at accept time rather than at capture, so a move recorded
        // during a transaction is still reported as new on the next collection.
        _acceptedMoves = _moves.Count;
        _acceptedTotals.Clear();
        foreach (var (k, t) in _itemTotals) _acceptedTotals[k] = t;
    }

    /// <summary>تحميل حركات المخزون المحفوظة بترتيب رقم المعاملة.</summary>
    internal void Load(IEnumerable<StockMove> movesInOrder, IEnumerable<(string ItemId, decimal Quantity, decimal Value)> totals)
    {
        // Loading only into an empty engine, since loaded totals replace rather than add to
        // existing ones and move positions would shift.
        if (_moves.Count > 0 || _itemTotals.Count > 0) throw new DomainException("لا يُحمَّل المخزون فوق حركات قائمة.");
        foreach (var m in movesInOrder)
        {
            EnsureItem(m.ItemId);
            Location(m.LocationId);   // موقع الحركة يجب أن يكون معرّفًا
            _moves.Add(m);
        }
        foreach (var (itemId, quantity, value) in totals)
        {
            EnsureItem(itemId);
            _itemTotals[itemId] = (quantity, value);
        }
        // كل رصيد كمية محمَّل يُتحقَّق منه مقابل مجموع حركات الصنف، فالرصيد التالف يرفض التحميل.
        foreach (var itemId in _itemTotals.Keys)
            if (_itemTotals[itemId].Quantity != QuantityOnHand(itemId))
                throw new DomainException($"رصيد الصنف {itemId} المحمَّل لا يطابق مجموع حركاته.");
        _acceptedMoves = _moves.Count;   // المحمَّل مقبول أصلاً
        foreach (var (k, t) in _itemTotals) _acceptedTotals[k] = t;
        AcceptItems();
    }

    /// <summary>تسجيل موقع مخزني في الدفتر، أو استبدال الموقع ذي الرمز نفسه.</summary>
    public void Register(StockLocation location)
    {
        _locations[location.Id] = location;
    }

    /// <summary>تسجيل صنف في الدفتر، أو استبدال الصنف ذي الرمز نفسه.</summary>
    public void Register(StockItem item)
    {
        _items[item.Id] = item;
    }

    public StockLocation Location(string id) => FindLocation(id) ?? throw new DomainException($"موقع مخزني غير معرّف: {id}");

    /// <summary>التكلفة المتوسّطة للصنف = القيمة ÷ الكمية، مقرَّبة إلى <see cref="AveragePrecision"/> خانة كسر.</summary>
    public decimal AverageCost(string itemId)
    {
        var t = Totals(itemId);
        // Zero quantity yields an average of zero instead of dividing by zero. Example: value
        // 100.00 over 3 units gives 33.3333333333.
        return t.Quantity == 0 ? 0m : decimal.Round(t.Value / t.Quantity, AveragePrecision, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// On-hand quantity is summed from moves each call, so it is linear in ledger size; transfers
    /// cancel out here because they add one out and one in move.
    /// </summary>
    public decimal QuantityOnHand(string itemId) => _moves.Where(m => string.Equals(m.ItemId, itemId, StringComparison.OrdinalIgnoreCase)).Sum(m => m.QuantityIn - m.QuantityOut);

    public decimal QuantityAt(string itemId, string locationId)
        => _moves.Where(m => string.Equals(m.ItemId, itemId, StringComparison.OrdinalIgnoreCase) && string.Equals(m.LocationId, locationId, StringComparison.OrdinalIgnoreCase)).Sum(m => m.QuantityIn - m.QuantityOut);

    public decimal InventoryValue(string itemId) => Totals(itemId).Value;

    /// <summary>قيمة المخزون الإجمالية لكل الأصناف.</summary>
    public decimal TotalInventoryValue() => _itemTotals.Values.Sum(t => t.Value);

    /// <summary>
    /// Dictionaries are copied so later edits do not alter the snapshot; entries themselves are
    /// shared.
    /// </summary>
    object ITransactional.Capture() => new Snapshot(_moves.Count, new(_itemTotals, StringComparer.OrdinalIgnoreCase), new(_items, StringComparer.OrdinalIgnoreCase), new(_locations, StringComparer.OrdinalIgnoreCase), new(_bins, StringComparer.OrdinalIgnoreCase));
    void ITransactional.Restore(object state)
    {
        var s = (Snapshot)state;
        // Moves are only appended, so trimming back to the captured count undoes every move
        // recorded since capture.
        if (_moves.Count > s.MoveCount) _moves.RemoveRange(s.MoveCount, _moves.Count - s.MoveCount);
        _itemTotals.Clear();
        foreach (var (k, v) in s.Totals) _itemTotals[k] = v;
        _items.Clear();
        foreach (var (k, v) in s.Items) _items[k] = v;
        _locations.Clear();
        foreach (var (k, v) in s.Locations) _locations[k] = v;
        _bins.Clear();
        foreach (var (k, v) in s.Bins) _bins[k] = v;
    }

    /// <summary>لقطة حالة المحرّك (<see cref="ITransactional.Capture"/>): عدد الحركات والأرصدة والأصناف والمواقع ومواقع الأصناف.</summary>
    private sealed record Snapshot(int MoveCount, Dictionary<string, (decimal Quantity, decimal Value)> Totals, Dictionary<string, StockItem> Items, Dictionary<string, StockLocation> Locations, Dictionary<string, ItemBin> Bins);

    /// <remarks>الصنف الذي لا رصيد له يُعامَل برصيد صفري.</remarks>
    private (decimal Quantity, decimal Value) Totals(string itemId) => _itemTotals.TryGetValue(itemId, out var t) ? t : (0m, 0m);

    private void EnsureItem(string itemId)
    {
        if (!_items.ContainsKey(itemId)) throw new DomainException($"صنف غير معرّف: {itemId}");
    }

    /// <summary>استلام بحركة واردة مقيّمة بالتكلفة الداخلة إلى الموقع.</summary>
    /// <returns>التكلفة المتوسّطة الجديدة للصنف.</returns>
    public decimal Receive(DateOnly date, string itemId, string locationId, decimal quantity, decimal totalCost,
        string sourceType, string sourceId, string description)
    {
        var stamp = _audit.Stamp();
        if (quantity <= 0) throw new DomainException("كمية الاستلام يجب أن تكون موجبة.");
        EnsureItem(itemId);
        Location(locationId);
        // كل صنف عدا الخامات يحتاج ردمكًا / باركودًا في بطاقته قبل دخول المخزن.
        var item = _items[itemId];
        // Raw materials may be received without an ISBN; every other kind needs one before any
        // receipt.
        if (item is not null && item.Kind != StockItemKind.RawMaterial && item.Isbn is null)
            throw new DomainException($"الصنف {item.Id} «{item.Name}» بلا ردمك / باركود؛ لا يدخل المخزن قبل تسجيله في بطاقته.");
        var t = Totals(itemId);
        // The value total is kept in currency precision at each receipt; the unrounded total cost
        // is still stored on the move.
        _itemTotals[itemId] = (t.Quantity + quantity, ValuationCurrency.Round(t.Value + totalCost));
        _moves.Add(new StockMove(date, itemId, locationId, quantity, 0m, totalCost, sourceType, sourceId, description, stamp));
        return AverageCost(itemId);
    }

    /// <summary>صرف بالتكلفة المتوسّطة. صرف آخر قطعة من الصنف يسوّي المبلغ صفرًا، فلا تبقى قيمة
    /// عالقة بلا كمية.</summary>
    /// <returns>كلفة الحركة المصروفة (بالتكلفة المتوسّطة).</returns>
    public decimal Issue(DateOnly date, string itemId, string locationId, decimal quantity,
        string sourceType, string sourceId, string description)
    {
        var stamp = _audit.Stamp();
        if (quantity <= 0) throw new DomainException("كمية الصرف يجب أن تكون موجبة.");
        EnsureItem(itemId);
        Location(locationId);

        // Stock sufficiency is checked per location, while the average cost and value totals are
        // per item across all locations.
        var onHand = QuantityAt(itemId, locationId);
        if (quantity > onHand) throw new DomainException($"رصيد غير كافٍ للصنف {itemId} في الموقع {locationId}: المتاح {onHand} والمطلوب {quantity}.");

        var cost = AverageCost(itemId);
        // Example: 3 units at an average of 33.3333333333 give 99.9999999999, rounded to 100.00 in
        // a two-decimal currency.
        var value = ValuationCurrency.Round(quantity * cost);
        var t = Totals(itemId);
        var newQty = t.Quantity - quantity;
        // When the item's quantity reaches zero the value is forced to zero, absorbing rounding
        // residue left by earlier issues.
        var newValue = newQty == 0 ? 0m : ValuationCurrency.Round(t.Value - value);   // الصفر عند صرف آخر القطعة
        _itemTotals[itemId] = (newQty, newValue);
        _moves.Add(new StockMove(date, itemId, locationId, 0m, quantity, value, sourceType, sourceId, description, stamp));
        return value;
    }

    /// <summary>صرف بقيمة محدّدة لا من التكلفة المتوسّطة. القيمة لا تكون سالبة ولا تتجاوز
    /// قيمة مخزون الصنف.</summary>
    public decimal IssueAt(DateOnly date, string itemId, string locationId, decimal quantity, decimal value,
        string sourceType, string sourceId, string description)
    {
        var stamp = _audit.Stamp();
        if (quantity <= 0) throw new DomainException("كمية الصرف يجب أن تكون موجبة.");
        if (value < 0) throw new DomainException("قيمة الصرف لا تكون سالبة.");
        EnsureItem(itemId); Location(locationId);
        var onHand = QuantityAt(itemId, locationId);
        if (quantity > onHand) throw new DomainException($"رصيد غير كافٍ للصنف {itemId} في الموقع {locationId}: المتاح {onHand} والمطلوب {quantity}.");
        var t = Totals(itemId);
        // The limit is checked against the unrounded value before rounding, and the value must not
        // exceed the item's whole stock value, not just this location's share.
        if (value > t.Value) throw new DomainException($"قيمة الصرف ({value}) أكبر من قيمة مخزون الصنف {itemId} ({t.Value}).");
        var v = ValuationCurrency.Round(value);
        var nq = t.Quantity - quantity;
        // If quantity reaches zero, any value the given amount did not take out is dropped from
        // the totals rather than kept.
        _itemTotals[itemId] = (nq, nq == 0 ? 0m : ValuationCurrency.Round(t.Value - v));   // الصفر عند صرف آخر القطعة
        _moves.Add(new StockMove(date, itemId, locationId, 0m, quantity, v, sourceType, sourceId, description, stamp));
        return v;
    }

    /// <summary>تحويل بين موقعين بحركتي صرف وورود متقابلتين (السعر ثابت والقيمة لا تتغيّر).</summary>
    /// <returns>كلفة الحركة المحوّلة.</returns>
    public decimal Transfer(DateOnly date, string itemId, string fromLocationId, string toLocationId, decimal quantity,
        string sourceType, string sourceId, string description)
    {
        var stamp = _audit.Stamp();
        if (quantity <= 0) throw new DomainException("كمية التحويل يجب أن تكون موجبة.");
        EnsureItem(itemId);
        Location(fromLocationId);
        Location(toLocationId);
        var onHand = QuantityAt(itemId, fromLocationId);
        if (quantity > onHand) throw new DomainException($"رصيد غير كافٍ للتحويل: المتاح {onHand} في {fromLocationId} والمطلوب {quantity}.");
        var cost = AverageCost(itemId);
        // The value is recorded on both moves only for reference; item totals are left untouched
        // since quantity and value do not change overall.
        var value = ValuationCurrency.Round(quantity * cost);
        // لا يُغيَّر رصيد القيمة في التحويل: صافي الإدخال فيه صفر.
        _moves.Add(new StockMove(date, itemId, fromLocationId, 0m, quantity, value, sourceType, sourceId, description, stamp));
        // Both moves share the same stamp and source, so they can be matched as the two halves of
        // one transfer.
        _moves.Add(new StockMove(date, itemId, toLocationId, quantity, 0m, value, sourceType, sourceId, description, stamp));
        return value;
    }
}
