namespace PublishingERP.Application;

/// <summary>ما يُصدَّر إلى ملف: البطاقات، أو ميزان المراجعة، أو سطور القيود.</summary>
public enum ExportKind
{
    Parties,
    Items,
    Accounts,
    Books,
    TrialBalance,
    JournalLines,
}
