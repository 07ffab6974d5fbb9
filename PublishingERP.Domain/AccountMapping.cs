/*
 * Maps accounting role names to chart account codes, ignoring letter case. A later Map call for
 * the same role replaces the earlier code, and Resolve throws DomainException for any role that is
 * not mapped.
 */
namespace PublishingERP.Domain;

/// <summary>
/// ربط الأدوار المحاسبية برموز حسابات الدليل.
/// </summary>
public sealed class AccountMapping
{
    private readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase);

    public void Map(string role, string accountCode) => _map[role] = accountCode;

    public string Resolve(string role) =>
        _map.TryGetValue(role, out var code)
            ? code
            : throw new DomainException("الدور المحاسبي غير مربوط بحساب: " + role);

    public bool IsMapped(string role) => _map.ContainsKey(role);

    public IReadOnlyDictionary<string, string> All => _map;
}
