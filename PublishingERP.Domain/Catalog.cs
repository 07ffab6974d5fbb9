namespace PublishingERP.Domain;

/// <summary>
/// العملة: رمز ثلاثي من ISO 4217 وعدد منازله العشرية. يُخزَّن لكل كيان مالي رمزُ
/// عملته؛ فلا تُجمع ولا تُطرح مبالغُ بعملتين مختلفتين.
/// <see cref="Round"/> هو التقريب القانوني للمبلغ في هذه العملة.
/// </summary>
public sealed record Currency
{
    public const int MaxDecimals = 4;

    public Currency(string code, int decimals)
    {
        // This check rejects null, blank, a length other than 3, and any non-ASCII letter, so the
        // upper-casing below can only produce A–Z.
        if (string.IsNullOrWhiteSpace(code) || code.Length != 3
            || !code.All(char.IsAsciiLetter))
        {
            throw new DomainException($"رمز العملة يجب أن يكون ثلاثة أحرف لاتينية وفق ISO 4217: «{code}».");
        }
        // The range is 0 to MaxDecimals inclusive; 5 or -1 throws.
        if (decimals is < 0 or > MaxDecimals)
        {
            throw new DomainException($"عدد الخانات العشرية للعملة {code} خارج المدى 0–{MaxDecimals}: {decimals}.");
        }
        // The code is stored upper-case, so "eur" and "EUR" give equal Currency records and the
        // same Code on Money.
        Code = code.ToUpperInvariant();
        Decimals = decimals;
    }

    public string Code { get; }

    public int Decimals { get; }

    /// <summary>التقريب القانوني للمبلغ إلى عدد خاناتِ هذه العملة (من الصفر بعيداً).</summary>
    public decimal Round(decimal amount) => decimal.Round(amount, Decimals, MidpointRounding.AwayFromZero);

    public override string ToString() => Code;
}

/// <summary>مبلغ مع رمز عملته؛ لا يُجمع ولا يُطرح إلا مع مبلغ بالعملة نفسها.</summary>
public readonly record struct Money(decimal Amount, string Currency)
{
    /// <summary>
    /// Zero carries the currency code, so adding it to an amount in another currency still throws.
    /// </summary>
    public static Money Zero(Currency currency) => new(0m, currency.Code);
    /// <summary>
    /// Rounds at creation, so 10.005 in a 2-decimal currency is stored as 10.01.
    /// </summary>
    public static Money Of(decimal amount, Currency currency) => new(currency.Round(amount), currency.Code);
    public bool IsZero => Amount == 0m;

    private static void Guard(Money a, Money b)
    {
        // The comparison ignores case because Money does not normalize its code, so "usd" and
        // "USD" count as one currency; the result keeps the left operand's spelling.
        if (!string.Equals(a.Currency, b.Currency, StringComparison.OrdinalIgnoreCase))
            throw new DomainException($"لا يجوز جمع أو طرح مبالغ بعملتين مختلفتين: {a.Currency} و{b.Currency}.");
    }

    /// <summary>
    /// The sum is not rounded again. Amounts built with Of already sit on the currency's grid, so
    /// adding or subtracting them stays on it.
    /// </summary>
    public static Money operator +(Money a, Money b) { Guard(a, b); return new Money(a.Amount + b.Amount, a.Currency); }
    public static Money operator -(Money a, Money b) { Guard(a, b); return new Money(a.Amount - b.Amount, a.Currency); }
    /// <summary>
    /// Negation involves one currency only, so no guard is needed and no rounding is applied.
    /// </summary>
    public static Money operator -(Money a) => new(-a.Amount, a.Currency);
    /// <summary>
    /// Invariant culture keeps the decimal point regardless of the thread's culture, for example
    /// "1234.50 USD".
    /// </summary>
    public override string ToString() => $"{Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)} {Currency}";
}

public sealed class DomainException : Exception
{
    public DomainException(string message) : base(message) { }
}

/// <summary>
/// مفتاح عدّاد الترقيم: الشركة والفرع ونوع المنشور والسنة.
/// </summary>
public readonly record struct NumberingKey(string CompanyId, string BranchId, string TypeCode, int Year);

// ------------------------------------------------------------------ النسخة المرحلية

/// <summary>
/// مجموعة التغييرات المنتظرة: قائمةٌ لكل نوع من السجلات، مع
/// <see cref="IsEmpty"/> لمعرفة خلوّها و<see cref="Describe"/> لوصفها في سطر.
/// </summary>
public sealed class ChangeSet
{
    public List<FiscalPeriod> Periods { get; } = [];
    public List<Account> Accounts { get; } = [];
    public List<string> RemovedAccounts { get; } = [];
    public List<Party> Parties { get; } = [];
    public List<StockItem> Items { get; } = [];
    public List<StockLocation> Locations { get; } = [];
    public List<ItemBin> Bins { get; } = [];
    public List<Book> Books { get; } = [];
    public List<Edition> Editions { get; } = [];
    public List<AuthorContract> Contracts { get; } = [];
    public List<CompanyProfile> Company { get; } = [];
    public List<BudgetLine> Budget { get; } = [];
    public List<JournalEntry> Entries { get; } = [];
    public List<JournalRevision> Revisions { get; } = [];
    public List<JournalEntry> RevisedEntries { get; } = [];
    public List<EntryRequest> EntryRequests { get; } = [];
    public List<Document> Documents { get; } = [];
    /// <summary>
    /// Each pair carries the counter key and the value it should have.
    /// </summary>
    public List<(NumberingKey Key, int Value)> Counters { get; } = [];
    public List<(string TypeCode, NumberPattern Value)> Patterns { get; } = [];

    /// <summary>حركات المخزون مع رقمها التسلسلي.</summary>
    public List<(long Seq, StockMove Value)> Moves { get; } = [];

    /// <summary>أرصدة الأصناف: <c>(صنف، كمية، قيمة)</c>.</summary>
    public List<(string ItemId, decimal Quantity, decimal Value)> ItemTotals { get; } = [];

    /// <summary>أحداث التدقيق.</summary>
    public List<AuditEvent> Events { get; } = [];

    public List<PosDevice> PosDevices { get; } = [];
    public PosSettings? PosSettings { get; set; }

    public List<PosShift> PosShifts { get; } = [];
    public List<PosReceipt> PosReceipts { get; } = [];

    public List<ItemCover> Covers { get; } = [];

    /// <summary>نسبة الضريبة الجديدة، أو null إن لم تتغيّر.</summary>
    public decimal? VatRate { get; set; }

    /// <summary>
    /// True only when every list is empty and both optional settings are null. PosSettings and
    /// VatRate are not lists and count as changes only when set.
    /// </summary>
    public bool IsEmpty =>
        Periods.Count == 0 && Accounts.Count == 0 && RemovedAccounts.Count == 0
        && Parties.Count == 0 && Items.Count == 0 && Locations.Count == 0 && Bins.Count == 0
        && Books.Count == 0 && Editions.Count == 0 && Contracts.Count == 0 && Company.Count == 0
        && Budget.Count == 0 && Entries.Count == 0 && Revisions.Count == 0 && RevisedEntries.Count == 0
        && EntryRequests.Count == 0
        && Documents.Count == 0 && Counters.Count == 0 && Patterns.Count == 0
        && Moves.Count == 0 && ItemTotals.Count == 0
        && Events.Count == 0
        && PosDevices.Count == 0 && PosSettings == null && PosShifts.Count == 0 && PosReceipts.Count == 0
        && Covers.Count == 0
        && VatRate == null;

    /// <summary>
    /// وصفٌ في سطر واحد لما تغيّر: عدد كل نوع من السجلات غير الصفري،
    /// ثم نسبة الضريبة وإعداد نقاط البيع إن تغيّرا.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        // Zero counts are skipped, so an empty set yields an empty string rather than a list of
        // zeros.
        void Add(string name, int n) { if (n > 0) parts.Add($"{name} {n}"); }
        Add("فترات", Periods.Count);
        Add("حسابات", Accounts.Count);
        Add("حسابات محذوفة", RemovedAccounts.Count);
        Add("أطراف", Parties.Count);
        Add("أصناف", Items.Count);
        Add("مواقع", Locations.Count);
        Add("مواقع رفوف", Bins.Count);
        Add("عناوين", Books.Count);
        Add("طبعات", Editions.Count);
        Add("عقود", Contracts.Count);
        Add("بطاقة الدار", Company.Count);
        Add("سطور موازنة", Budget.Count);
        Add("قيود", Entries.Count);
        Add("تعديلات قيود", Revisions.Count);
        Add("طلبات قيود", EntryRequests.Count);
        Add("مستندات", Documents.Count);
        Add("عدّادات", Counters.Count);
        Add("أنماط ترقيم", Patterns.Count);
        Add("حركات", Moves.Count);
        Add("أرصدة أصناف", ItemTotals.Count);
        Add("أحداث تدقيق", Events.Count);
        Add("أجهزة نقاط بيع", PosDevices.Count);
        Add("ورديات", PosShifts.Count);
        Add("إيصالات", PosReceipts.Count);
        Add("أغلفة", Covers.Count);
        // Single-value settings are named without a count and always come after the counted lists.
        if (VatRate != null) parts.Add("نسبة الضريبة");
        if (PosSettings != null) parts.Add("إعداد نقاط البيع");
        // Parts are joined with the Arabic comma followed by a space, in the fixed order they were
        // added above.
        return string.Join("، ", parts);
    }
}

/// <summary>
/// جهازُ نقاط بيع: مخزنه الذي يستهلك منه، وحساب الصندوق وحساب البطاقة،
/// وهل هو مفعّل.
/// </summary>
public sealed record PosDevice(string Id, string Name, string WarehouseId,
    string TreasuryAccount, string CardAccount, bool IsActive = true);

/// <summary>
/// إعداد نقاط البيع: عرض الإيصال، وهل الأسعار شاملة الضريبة، وفئة الضريبة،
/// وسقف خصم المحصّل (null بلا سقف).
/// </summary>
public sealed record PosSettings(int ReceiptWidth, bool PricesIncludeTax,
    TaxCategory Tax, decimal? CashierDiscountLimit);
