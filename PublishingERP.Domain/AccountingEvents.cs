namespace PublishingERP.Domain;

/// <summary>
/// حدث محاسبي — نوع الحدث، وتاريخه وعملته ومرجعه، ومقادير مسمّاة بعملة الحدث
/// (تُقرَّب إلى دقّة العملة عند إضافتها). حقول الهوية ثابتة؛ والقواعد تقرأ بالمفاتيح.
/// </summary>
public sealed class AccountingEvent
{
    /// <summary>تجاوزات رموز الحسابات لكل دور داخل الحدث.</summary>
    public Dictionary<string, string> AccountOverrides { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>مقادير مسمّاة بعملة الحدث؛ تُقرَّب عند إضافتها.</summary>
    public Dictionary<string, decimal> Amounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// None of the arguments are checked here. The identity fields cannot change after
    /// construction.
    /// </summary>
    public AccountingEvent(string eventType, DateOnly date, Currency currency, string sourceType, string sourceId, string description, string? documentNumber = null, string? partyCode = null)
    {
        EventType = eventType;
        Date = date;
        Currency = currency;
        SourceType = sourceType;
        SourceId = sourceId;
        Description = description;
        DocumentNumber = documentNumber;
        PartyCode = partyCode;
    }

    public string EventType { get; }
    public DateOnly Date { get; }
    public string SourceType { get; }
    public string SourceId { get; }
    public string? DocumentNumber { get; }
    public string Description { get; }
    public Currency Currency { get; }
    public string? PartyCode { get; }

    /// <summary>
    /// Blank or whitespace codes are ignored and keep any earlier override. Other codes are
    /// trimmed, and a repeated role replaces the earlier code.
    /// </summary>
    public AccountingEvent WithAccount(string role, string accountCode)
    {
        if (!string.IsNullOrWhiteSpace(accountCode))
        {
            AccountOverrides[role] = accountCode.Trim();
        }
        return this;
    }

    /// <summary>
    /// The value is rounded to the event currency's precision before storing. A repeated key
    /// replaces the earlier amount.
    /// </summary>
    public AccountingEvent With(string key, decimal value)
    {
        Amounts[key] = Currency.Round(value);
        return this;
    }

    /// <summary>
    /// A missing key throws instead of giving zero, so a rule that names an absent amount fails
    /// loudly.
    /// </summary>
    public decimal Amount(string key)
        => Amounts.TryGetValue(key, out var value) ? value : throw new DomainException($"المقدار '{key}' غير موجود في الحدث {EventType}.");
}

/// <summary>
/// بند في قاعدة ترحيل: دور الحساب، والجهة، ومفتاح المقدار، ووصف اختياري.
/// </summary>
public sealed record PostingLineRule(string Role, Side Side, string AmountKey, string? Description = null);

/// <summary>بنود الترحيل لنوع حدث.</summary>
public sealed record PostingRule(string EventType, IReadOnlyList<PostingLineRule> Lines);

/// <summary>قواعد الترحيل — لكل نوع حدث قاعدته.</summary>
public sealed class PostingRuleSet
{
    private readonly Dictionary<string, PostingRule> _rules = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>يعرّف قاعدة نوع الحدث أو يستبدلها.</summary>
    public void Define(string eventType, params PostingLineRule[] lines)
        => _rules[eventType] = new PostingRule(eventType, lines);

    /// <summary>
    /// Event type lookup ignores case. An undefined type throws rather than returning an empty
    /// rule.
    /// </summary>
    public PostingRule For(string eventType)
        => _rules.TryGetValue(eventType, out var rule) ? rule : throw new DomainException("لا توجد قاعدة ترحيل معرّفة لنوع الحدث: " + eventType);

    public IReadOnlyCollection<PostingRule> All => _rules.Values;
}
