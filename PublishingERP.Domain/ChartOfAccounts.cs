/*
 * Holds accounts keyed by case-insensitive code and tracks their changes against an accepted
 * baseline. Put and Remove edit the live set. CollectChanges compares the live set with the
 * baseline, and AcceptChanges resets the baseline. Capture and Restore roll back the live accounts
 * and the pending removals, but leave the baseline as it is.
 */
namespace PublishingERP.Domain;

/// <summary>
/// دليل الحسابات: الحسابات مفهرسة بالرمز، والرمز لا يفرّق بين الأحرف الكبيرة والصغيرة.
/// </summary>
public sealed class ChartOfAccounts : ITransactional, IChangeTracking
{
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Baseline from the last AcceptChanges; Capture does not save it, so Restore does not change
    /// it.
    /// </summary>
    private Dictionary<string, Account> _accepted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Codes removed since acceptance; Put of the same code drops it from this set again.
    /// </summary>
    private readonly HashSet<string> _removed = new(StringComparer.OrdinalIgnoreCase);

    public ChartOfAccounts()
    {
    }

    /// <summary>الحساب بالرمز، أو null إن لم يوجد.</summary>
    public Account? Find(string code) => _accounts.GetValueOrDefault(code);

    internal void Put(Account account)
    {
        _accounts[account.Code] = account;
        _removed.Remove(account.Code);
    }

    internal void Remove(string code)
    {
        // A code is recorded only if it existed, so removing an unknown code does nothing.
        if (_accounts.Remove(code))
            _removed.Add(code);
    }

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // Records compare by value, so an account put back with identical values is not reported.
        changes.Accounts.AddRange(_accounts.Values.Where(a => !_accepted.TryGetValue(a.Code, out var b) || b != a));
        // Removed codes come from this set and from baseline codes now absent; they are
        // deduplicated case-insensitively and sorted ordinally.
        changes.RemovedAccounts.AddRange(_removed.Concat(_accepted.Keys)
            .Where(k => !_accounts.ContainsKey(k)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal));
    }

    void IChangeTracking.AcceptChanges()
    {
        _accepted = new Dictionary<string, Account>(_accounts, StringComparer.OrdinalIgnoreCase);
        _removed.Clear();
    }

    object ITransactional.Capture() =>
        (new Dictionary<string, Account>(_accounts, StringComparer.OrdinalIgnoreCase), _removed.ToList());

    void ITransactional.Restore(object state)
    {
        var (snapshot, removed) = ((Dictionary<string, Account>, List<string>))state;
        _accounts.Clear();
        foreach (var (code, account) in snapshot) _accounts[code] = account;
        _removed.Clear();
        _removed.UnionWith(removed);
    }

    /// <summary>إضافة حساب جديد؛ الرمز المكرر مرفوض.</summary>
    public void Add(Account account)
    {
        // Unlike Put, Add never overwrites an existing code.
        if (!_accounts.TryAdd(account.Code, account))
            throw new DomainException("كود الحساب مكرر: " + account.Code);
    }

    /// <summary>الحساب بالرمز، وإلّا فخطأ.</summary>
    public Account Get(string code) =>
        _accounts.TryGetValue(code, out var account)
            ? account
            : throw new DomainException("حساب غير موجود في الدليل: " + code);

    /// <summary>الحسابات الجارية.</summary>
    public IReadOnlyCollection<Account> All => _accounts.Values;
}
