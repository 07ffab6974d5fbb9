using System.Globalization;

namespace PublishingERP.Domain;

/// <summary>The accounting policy: the pre-publication cost treatment and the sales-tax setting.</summary>
public sealed class AccountingPolicy : ITransactional, IChangeTracking {
    /// <param name="prePublicationCost">Whether pre-publication costs capitalize or expense.</param>
    /// <param name="defaultVatRate">Sales-tax rate, non-negative and below one.</param>
    public AccountingPolicy(PrePublicationCostPolicy prePublicationCost, decimal defaultVatRate) {
        EnsureVatRate(defaultVatRate);
        PrePublicationCost = prePublicationCost;
        // Both values start out equal, so a new policy reports no change until the rate is set.
        _vatRate = _acceptedVatRate = defaultVatRate;
    }

    /// <summary>Capitalize or expense pre-publication costs.</summary>
    public PrePublicationCostPolicy PrePublicationCost { get; }

    private decimal _vatRate;
    private decimal _acceptedVatRate;
    /// <summary>The default sales-tax rate, as a fraction.</summary>
    public decimal DefaultVatRate => _vatRate;

    /// <summary>A tax rate is a fraction from zero to below one — 5% is 0.05, never 5.</summary>
    public static void EnsureVatRate(decimal rate) {
        if (rate is < 0m or >= 1m) throw new DomainException($"نسبة الضريبة كسرٌ من صفر إلى أقل من واحد (0.05 = 5%)؛ المُدخَل {rate}.");
    }

    /// <summary>
    /// Change the sales-tax rate; every change stamps the audit log. Returns whether the
    /// effective value changed; an unchanged write records nothing.
    /// </summary>
    public bool SetVatRate(decimal rate, AuditContext audit, AuditLog log, string companyId) {
        // The rate is validated before the comparison, so an out-of-range value throws even when
        // it equals nothing stored; an equal value returns before the audit stamp is taken.
        EnsureVatRate(rate); if (rate == _vatRate) return false;
        // The old rate is captured before it is overwritten so that the log entry can show the
        // transition, e.g. "0.05 → 0.15".
        var stamp = audit.Stamp(); var old = _vatRate;
        _vatRate = rate;
        // The invariant culture keeps the decimal point fixed whatever the thread culture is.
        log.Record(stamp, "Company.VatRateChanged", "Company", companyId, old.ToString(CultureInfo.InvariantCulture) + " → " + rate.ToString(CultureInfo.InvariantCulture)); return true;
    }

    object ITransactional.Capture() => _vatRate;
    /// <summary>
    /// Restore rolls back only the live rate; the accepted rate stays, so a restored value that
    /// matches it stops being reported as a change.
    /// </summary>
    void ITransactional.Restore(object state) => _vatRate = (decimal)state;
    void IChangeTracking.CollectChanges(ChangeSet changes) { if (_vatRate != _acceptedVatRate) changes.VatRate = _vatRate; }
    void IChangeTracking.AcceptChanges() => _acceptedVatRate = _vatRate;

    /// <summary>Map the pre-publication cost target to post or expense per the configured policy.</summary>
    /// <param name="mapping">The mapping to append to.</param>
    public void Apply(AccountMapping mapping) {
        // Capitalize maps the target to the asset account; any other policy value expenses it to
        // editorial.
        var source = PrePublicationCost is PrePublicationCostPolicy.Capitalize ? "PrePublication.Asset" : "Expense.Editorial";
        mapping.Map("PrePublication.Target", mapping.Resolve(source));
    }

    /// <summary>Whether pre-publication costs capitalize rather than expense.</summary>
    public bool CapitalizesPrePublication => PrePublicationCost is PrePublicationCostPolicy.Capitalize;
}
