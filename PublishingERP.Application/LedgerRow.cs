namespace PublishingERP.Application;

/// <summary>One movement on an account's ledger, with the running balance after it.</summary>
public sealed record LedgerRow(
    long EntryNumber,
    DateOnly Date,
    string? DocumentNumber,
    string? Description,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    bool IsCancelled = false);

/// <summary>One movement on a party's account, with the running balance after it.</summary>
public sealed record PartyStatementRow(
    long EntryNumber,
    DateOnly Date,
    string? DocumentNumber,
    string? AccountCode,
    string? Description,
    decimal Debit,
    decimal Credit,
    decimal Balance);
