namespace PublishingERP.Presentation;

public sealed record AccountOption(string Code, string Name)
{
    /// <summary>
    /// Code and name joined by a dash, for showing one account in a picker.
    /// </summary>
    public string Display => Code + " — " + Name;
}

/// <summary>
/// عرض سطر في كشف حساب: رقم في التسلسل والتاريخ ونوع المستند ووصفه والمدين والدائن والرصيد.
/// </summary>
public sealed record LedgerRowView(
    long Number, string Date, string Document, string Description,
    string Debit, string Credit, string Balance, string Status = "");
