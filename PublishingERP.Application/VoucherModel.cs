namespace PublishingERP.Application;

/// <summary>سند القبض أو الصرف النقدي.</summary>
/// <param name="TreasuryAccount">حساب الصندوق أو البنك.</param>
/// <param name="CounterAccount">الحساب المقابل.</param>
/// <param name="PartyCode">الطرف التحليلي: ذمة العميل أو المورد.</param>
public sealed record CashVoucher(
    DateOnly Date, string TreasuryAccount, string CounterAccount,
    string? PartyCode, decimal Amount, string? Description = null);

/// <summary>سطر في قيد يومية.</summary>
public sealed record VoucherLine(
    string AccountCode, decimal Debit, decimal Credit,
    string? PartyCode = null, string? Description = null);

/// <summary>قيد يومية بالأسطر.</summary>
public sealed record JournalVoucher(
    DateOnly Date, string? Description, IReadOnlyList<VoucherLine> Lines);
