/*
 * Reads the company's default VAT rate from the accounting policy, and changes it through that
 * policy inside a unit-of-work run, passing along the audit context, audit log and company id.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// الإعدادات المالية التي يضبطها المسؤول من الواجهة: نسبة الضريبة الافتراضية.
/// </summary>
public sealed class CompanySettingsOperations
{
    private readonly AccountingPolicy _policy;
    private readonly UnitOfWork _transaction;
    private readonly AuditContext _audit;
    private readonly AuditLog _log;
    private readonly string _companyId;

    public CompanySettingsOperations(AccountingPolicy policy, UnitOfWork transaction,
        AuditContext audit, AuditLog log, string companyId)
    {
        _policy = policy;
        _transaction = transaction;
        _audit = audit;
        _log = log;
        _companyId = companyId;
    }

    public decimal VatRate => _policy.DefaultVatRate;

    /// <summary>
    /// The boolean result is whatever the policy's SetVatRate returns; the call runs under a unit
    /// of work named after this method.
    /// </summary>
    public bool SetVatRate(decimal rate) =>
        _transaction.Run(nameof(SetVatRate), () => _policy.SetVatRate(rate, _audit, _log, _companyId));
}
