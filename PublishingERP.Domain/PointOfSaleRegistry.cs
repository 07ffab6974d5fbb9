/*
 * Keeps point-of-sale devices, one settings value, shifts and receipts in case-insensitive maps
 * keyed by id or receipt number, and tracks which of them still need saving. Load fills the maps
 * and then accepts them as the saved baseline. The Put and Add methods edit the live maps.
 * CollectChanges reports what differs from that baseline, and AcceptChanges moves the baseline
 * forward to the current state. Capture and Restore copy and bring back the live maps for a
 * transaction, leaving the baseline untouched.
 */
namespace PublishingERP.Domain;

/// <summary>
/// سجلّ نقاط البيع — الأجهزة، وإعداد نقطة البيع، والورديات، والإيصالات.
/// لا يوجد إلغاء ولا تعديل لإيصال محفوظ: الإيصالات تُضاف فقط؛
/// الوردية المغلقة غير قابلة للتغيير.
/// </summary>
public sealed class PointOfSaleRegistry : ITransactional, IChangeTracking
{
    private readonly Dictionary<string, PosDevice> _devices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays null until Load or PutSettings sets it.
    /// </summary>
    private PosSettings _settings;
    private readonly Dictionary<string, PosShift> _shifts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PosReceipt> _receipts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Baseline of the last accepted state. Devices and shifts keep their values so that edits can
    /// be detected; receipts keep only their numbers because a stored receipt is never replaced.
    /// </summary>
    private Dictionary<string, PosDevice> _acceptedDevices = new(StringComparer.OrdinalIgnoreCase);
    private PosSettings _acceptedSettings;
    private Dictionary<string, PosShift> _acceptedShifts = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _acceptedReceipts = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<PosDevice> Devices => _devices.Values;
    public IReadOnlyCollection<PosShift> Shifts => _shifts.Values;
    public IReadOnlyCollection<PosReceipt> Receipts => _receipts.Values;
    public PosSettings Settings => _settings;

    public PosDevice? FindDevice(string id) => _devices.GetValueOrDefault(id);
    public PosShift? FindShift(string id) => _shifts.GetValueOrDefault(id);
    public PosReceipt? FindReceipt(string number) => _receipts.GetValueOrDefault(number);
    public IEnumerable<PosReceipt> ReceiptsOf(string shiftId)
        => _receipts.Values.Where(r => string.Equals(r.ShiftId, shiftId, StringComparison.OrdinalIgnoreCase));

    public void PutDevice(PosDevice device) => _devices[device.Id] = device;
    public void PutSettings(PosSettings settings) => _settings = settings;

    public void PutShift(PosShift shift)
    {
        // Only an already closed stored shift blocks the write, so an open shift may still be
        // replaced, including by its closed version.
        if (_shifts.TryGetValue(shift.Id, out var prior) && prior.IsClosed)
        {
            throw new DomainException($"الوردية {shift.Id} مغلقة؛ لا تتغيّر.");
        }
        _shifts[shift.Id] = shift;
    }

    public void AddReceipt(PosReceipt receipt)
    {
        // TryAdd makes a second receipt with the same number fail instead of overwriting the
        // first, in any letter case, such as "r-1" after "R-1".
        if (!_receipts.TryAdd(receipt.Number, receipt))
        {
            throw new DomainException($"الإيصال {receipt.Number} مسجّل من قبل.");
        }
    }

    internal void Load(IEnumerable<PosDevice> devices, PosSettings settings, IEnumerable<PosShift> shifts, IEnumerable<PosReceipt> receipts)
    {
        foreach (var d in devices)
        {
            _devices[d.Id] = d;
        }
        foreach (var s in shifts)
        {
            _shifts[s.Id] = s;
        }
        foreach (var r in receipts)
        {
            _receipts[r.Number] = r;
        }
        // Accepting right after loading makes the loaded items the baseline, so CollectChanges
        // does not report them as new.
        _settings = settings;
        ((IChangeTracking)this).AcceptChanges();
    }

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // A device counts as changed when its id is missing from the baseline or the != operator
        // finds it different from the accepted value; shifts follow the same test below.
        changes.PosDevices.AddRange(_devices.Values.Where(d => !_acceptedDevices.TryGetValue(d.Id, out var prior) || prior != d));
        // A null setting is never reported, and an unchanged one is skipped.
        if (_settings is not null && _settings != _acceptedSettings)
        {
            changes.PosSettings = _settings;
        }
        changes.PosShifts.AddRange(_shifts.Values.Where(s => !_acceptedShifts.TryGetValue(s.Id, out var prior) || prior != s));
        // Receipts are checked by number only and listed oldest first by AtUtc.
        changes.PosReceipts.AddRange(_receipts.Values.Where(r => !_acceptedReceipts.Contains(r.Number)).OrderBy(r => r.AtUtc));
    }

    void IChangeTracking.AcceptChanges()
    {
        _acceptedDevices = new Dictionary<string, PosDevice>(_devices, StringComparer.OrdinalIgnoreCase);
        _acceptedShifts = new Dictionary<string, PosShift>(_shifts, StringComparer.OrdinalIgnoreCase);
        _acceptedReceipts = new HashSet<string>(_receipts.Keys, StringComparer.OrdinalIgnoreCase);
        _acceptedSettings = _settings;
    }

    /// <summary>
    /// The copied maps share their item objects with the live ones; only the maps themselves are
    /// new.
    /// </summary>
    object ITransactional.Capture() => new Snapshot(new Dictionary<string, PosDevice>(_devices, StringComparer.OrdinalIgnoreCase), new Dictionary<string, PosShift>(_shifts, StringComparer.OrdinalIgnoreCase), new Dictionary<string, PosReceipt>(_receipts, StringComparer.OrdinalIgnoreCase), _settings);

    void ITransactional.Restore(object state)
    {
        // Refills the existing maps instead of adopting the snapshot's maps. This keeps the
        // Devices, Shifts and Receipts views bound to the live maps, and lets the same snapshot be
        // restored more than once.
        var s = (Snapshot)state;
        _devices.Clear();
        foreach (var d in s.Devices)
        {
            _devices[d.Key] = d.Value;
        }
        _shifts.Clear();
        foreach (var x in s.Shifts)
        {
            _shifts[x.Key] = x.Value;
        }
        _receipts.Clear();
        foreach (var r in s.Receipts)
        {
            _receipts[r.Key] = r.Value;
        }
        _settings = s.Settings;
    }

    private sealed record Snapshot(Dictionary<string, PosDevice> Devices, Dictionary<string, PosShift> Shifts, Dictionary<string, PosReceipt> Receipts, PosSettings Settings);
}
