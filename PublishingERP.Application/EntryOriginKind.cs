namespace PublishingERP.Application;

/// <summary>نوع مصدر القيد: مستند، أو سند قيد، أو النظام نفسه.</summary>
public enum EntryOriginKind
{
    Document,
    Voucher,
    System,
}
