namespace PublishingERP.Application;

/// <summary>One line of a journal entry as the accounting screens present it.</summary>
public sealed record JournalLineRow(
    int LineNo,
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string? Description,
    string? PartyCode = null);
