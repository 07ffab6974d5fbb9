namespace PublishingERP.Domain;

/// <summary>
/// محرك الترحيل والتصحيح معًا.
///
/// يجري الأمر على ثلاثة مسارات منفصلة:
/// <list type="bullet">
/// <item><description>الترحيل ينشئ قيدًا جديدًا من حدث المستند (<see cref="Post"/>).</description></item>
/// <item><description>التعديل يُصوِّب قيدًا صادرًا بنسخة جديدة (<see cref="Revise"/>).</description></item>
/// <item><description>الإلغاء يُخرج قيدًا من السريان (<see cref="Cancel"/>).</description></item>
/// </list>
/// والعكس ينشئ قيدًا جديدًا معاكس الجهة (<see cref="Reverse"/>).
/// </summary>
public sealed class PostingEngine(
    Ledger ledger,
    ChartOfAccounts chart,
    AccountMapping mapping,
    PostingRuleSet rules,
    FiscalCalendar calendar,
    AuditContext audit,
    AuditLog log,
    PartyRegistry parties)
{
    /// <summary>
    /// حسابات الذمم الفعلية لهذه المؤسسة — تحدّدها أدوار الذمم وخريطة الحسابات معًا، فتتبع تغيير
    /// الخريطة ولا تُحفظ قائمة ثابتة. السطر عليها يحمل الطرف.
    /// </summary>
    public IReadOnlySet<string> PartyAccounts =>
        AccountRole.PartyControlled.Where(mapping.IsMapped).Select(mapping.Resolve)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>هل الحساب المعطى من حسابات الذمم؟</summary>
    public bool IsPartyAccount(string accountCode) => PartyAccounts.Contains(accountCode);

    /// <summary>
    /// هل الحساب المعطى خزينة؟ حساب ترحيلي ليس من الذمم، وهو حساب النقدية أو البنك في الخريطة
    /// أو حساب شقيق لأحدهما تحت الأب نفسه.
    /// </summary>
    public bool IsTreasuryAccount(string accountCode)
    {
        var account = chart.Find(accountCode);
        // Party accounts are excluded first, so a receivable that sits under the same parent as
        // Cash never counts as treasury.
        if (account is null || !account.IsPostable || PartyAccounts.Contains(account.Code))
            return false;

        var treasuryAccounts = new[] { "Cash", "Bank" }
            .Where(mapping.IsMapped).Select(r => chart.Get(mapping.Resolve(r)));

        // A sibling is any account sharing the Cash or Bank account's parent. A mapped account
        // with no parent matches only by its own code, so it never pulls in unrelated top-level
        // accounts.
        return treasuryAccounts.Any(x =>
            string.Equals(x.Code, account.Code, StringComparison.OrdinalIgnoreCase)
            || (x.ParentCode is not null
                && string.Equals(x.ParentCode, account.ParentCode, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// خزينة القيد: أول حساب خزينة بين سطوره، أو لا شيء إن لم يكن فيه حساب خزينة.
    /// </summary>
    public string? TreasuryOf(JournalEntry entry)
        => entry.Lines.FirstOrDefault(l => IsTreasuryAccount(l.AccountCode))?.AccountCode;

    // ---------------- الترحيل ----------------

    /// <summary>يولّد قيدًا من حدث محاسبي وفق قاعدة ترحيل نوعه.</summary>
    public JournalEntry Post(AccountingEvent evt)
    {
        // The stamp is taken before any check, so every record from this call shares one audit
        // stamp.
        var stamp = audit.Stamp();
        calendar.EnsurePostable(evt.Date);

        var rule = rules.For(evt.EventType);
        // The party account set is read once and reused for every line, so each line sees the same
        // mapping.
        var partyAccounts = PartyAccounts;

        var lines = new List<JournalLine>();
        foreach (var lineRule in rule.Lines)
        {
            var amount = evt.Amount(lineRule.AmountKey);
            // A zero amount skips the line entirely, so an event whose amounts are all zero
            // reaches the ledger with no lines. Posting does not check the line count.
            if (amount == 0) continue; // السطر الصفري يُسقَط ولا يؤخر ترحيل الحدث.

            // الترحيل يجمع أجزاء موجبة؛ المقدار السالب يخرّج القيد من التوازن فيُرفض.
            if (amount < 0)
                throw new DomainException(
                    $"مقدار سالب غير مسموح في الحدث {evt.EventType} للمقدار {lineRule.AmountKey}؛ استخدم قيدًا عكسيًا.");

            var accountCode = mapping.Resolve(lineRule.Role);

            // الدور القابل للتجاوز يجري على حساب مختار من المستند بعد التحقق.
            if (evt.AccountOverrides.TryGetValue(lineRule.Role, out var overrideCode))
            {
                if (!AccountRole.Overridable.Contains(lineRule.Role))
                    throw new DomainException(
                        $"الدور {lineRule.Role} لا يُختار حسابه في المستند؛ يُؤخذ من خريطة الحسابات.");
                if (chart.Find(overrideCode) is null)
                    throw new DomainException($"الحساب {overrideCode} غير معرّف في دليل الحسابات.");
                // Only treasury roles can be overridden in practice, because the chosen account
                // must pass the treasury test as well as the overridable-role check.
                if (!IsTreasuryAccount(overrideCode))
                    throw new DomainException(
                        $"الحساب {overrideCode} لا يصلح خزينة؛ الخزينة حساب النقدية أو البنك أو حساب شقيق لهما.");
                // The code is taken from the chart rather than the request, so its casing matches
                // the chart and later set lookups.
                accountCode = chart.Get(overrideCode).Code;
            }

            var account = chart.Get(accountCode);
            if (!account.IsPostable)
                throw new DomainException($"الحساب {account.Code} تجميعي ولا يقبل الترحيل المباشر.");

            // الطرف يُنسب إلى السطر على حسابات الذمم وحدها، ولا يصحّ له غيرها.
            var party = partyAccounts.Contains(account.Code) ? evt.PartyCode : null;

            lines.Add(new JournalLine(account.Code, lineRule.Side,
                Money.Of(amount, evt.Currency), lineRule.Description ?? evt.Description, party));
        }

        // Parties are checked after all lines are built, so a bad party rejects the whole event
        // before a number is drawn or anything is appended.
        foreach (var line in lines) CheckParty(line, partyAccounts, requireActive: true);

        // The number is drawn only after every check has passed, so a rejected event draws no
        // number.
        var entry = new JournalEntry(
            ledger.NextNumber(),
            evt.Date,
            evt.SourceType,
            evt.SourceId,
            evt.DocumentNumber,
            evt.Description,
            lines,
            stamp);

        ledger.Append(entry);
        log.Record(stamp, "Journal.Posted", "JournalEntry", entry.Number.ToString(), evt.EventType);
        return entry;
    }

    /// <summary>
    /// قيد يدوي بسطور محددة مباشرة — لحركات لا تمثلها أحداث المبيعات والمشتريات ولا الخزينة.
    /// الحسابات تدقق والقيد يدخل الدفتر باسم مصدره.
    /// </summary>
    public JournalEntry PostLines(
        DateOnly date,
        Currency currency,
        string sourceType,
        string sourceId,
        string? documentNumber,
        string description,
        IReadOnlyList<JournalLine> lines,
        string auditDetail)
    {
        var stamp = audit.Stamp();
        calendar.EnsurePostable(date);
        CheckLines(currency, lines);

        var entry = new JournalEntry(
            ledger.NextNumber(), date, sourceType, sourceId, documentNumber, description, [.. lines], stamp);

        ledger.Append(entry);
        log.Record(stamp, "Journal.Posted", "JournalEntry", entry.Number.ToString(), auditDetail);
        return entry;
    }

    /// <summary>
    /// يدقق سطور القيد اليدوي أو المعدَّل: سطران على الأقل، حساباتها معرّفة وترحيلية، عملتها
    /// عملة القيد، مبالغها موجبة بدقة العملة، وأطرافها صحيحة على حسابات الذمم.
    /// </summary>
    private void CheckLines(Currency currency, IReadOnlyList<JournalLine> lines)
    {
        // أقل ما يكوّن قيدًا حقيقيًا.
        if (lines.Count < 2)
            throw new DomainException("القيد سطران على الأقل: مدين ودائن.");

        var partyAccounts = PartyAccounts;
        foreach (var line in lines)
        {
            var account = chart.Find(line.AccountCode)
                          ?? throw new DomainException($"حساب غير معرّف: {line.AccountCode}");
            if (!account.IsPostable)
                throw new DomainException($"الحساب {account.Code} تجميعي ولا يقبل الترحيل المباشر.");
            // The comparison ignores case, so "usd" and "USD" count as the same currency.
            if (!string.Equals(line.Amount.Currency, currency.Code, StringComparison.OrdinalIgnoreCase))
                throw new DomainException(
                    $"سطر بعملة {line.Amount.Currency} في قيد بعملة {currency.Code}.");

            // القيد إشارته في الطرف ولا مبلغ سالب فيه، فيقرأ الرصيد على العمود وحده.
            if (line.Amount.Amount <= 0)
                throw new DomainException(
                    $"مبلغ السطر على الحساب {account.Code} موجب دائمًا؛ الجهة تحدّدها المدين أو الدائن.");
            // Rounding to the currency's decimals must leave the amount unchanged. For example,
            // 10.005 in a two-decimal currency rounds to 10.01 (or 10.00) and is rejected.
            if (currency.Round(line.Amount.Amount) != line.Amount.Amount)
                throw new DomainException(
                    $"المبلغ {line.Amount.Amount} بدقة تتجاوز خانات {currency.Code} ({currency.Decimals}).");

            CheckParty(line, partyAccounts, requireActive: true);
        }
    }

    /// <summary>
    /// يتحقق مما يجوز تصويبه من قيد صادر سواء بالإلغاء أو التعديل: لا ملغى يُصوَّب ولا معكوس
    /// ولا عاكس، ويجب أن يقع تاريخ القيد في فترة مفتوحة. والسبب إلزامي ويُعاد مشذَّبًا مع القيد.
    /// </summary>
    private (JournalEntry Entry, string Reason) Correctable(long entryNumber, string? reason, bool edit)
    {
        var original = ledger.Get(entryNumber);
        if (original.IsCancelled)
            throw new DomainException(edit
                ? $"القيد {original.Number} ملغى؛ لا يُعدَّل."
                : $"القيد {original.Number} ملغى من قبل؛ لا يُلغى مرة أخرى.");
        // An entry is blocked both when it has been reversed and when it is itself a reversal, so
        // neither side of a reversal pair can be edited or cancelled on its own.
        if (original.IsReversed || original.ReversalOfEntryNumber is not null)
            throw new DomainException(edit
                ? $"القيد {original.Number} معكوس أو عاكس لقيد؛ لا يُعدَّل."
                : $"القيد {original.Number} معكوس أو عاكس لقيد؛ لا يُلغى.");
        // The period check uses the original entry's date, not today's, so a cancel or edit is
        // refused once the period holding that entry is closed.
        calendar.EnsurePostable(original.Date);

        // A blank or whitespace-only reason is refused, and a valid reason is stored trimmed.
        var why = string.IsNullOrWhiteSpace(reason)
            ? throw new DomainException(edit ? "سبب التعديل إلزامي." : "سبب الإلغاء إلزامي.")
            : reason.Trim();

        return (original, why);
    }

    /// <summary>
    /// يصوّب قيدًا صادرًا بنسخة جديدة من سطوره وبيانه بعملته نفسها، ويُمرَّر السبب والطالب إلى
    /// الدفتر ويُسجَّل التعديل في سجل التدقيق.
    /// </summary>
    public JournalRevision Revise(long entryNumber, Currency currency, string description,
        IReadOnlyList<JournalLine> lines, string reason, string? requestedBy = null)
    {
        var stamp = audit.Stamp();
        var (original, why) = Correctable(entryNumber, reason, edit: true);

        var cleanDescription = string.IsNullOrWhiteSpace(description)
            ? throw new DomainException("بيان القيد مطلوب.")
            : description.Trim();
        // A revision keeps the original's currency, so the check in CheckLines effectively pins
        // every line to it.
        if (!string.Equals(currency.Code, original.Currency, StringComparison.OrdinalIgnoreCase))
            throw new DomainException(
                $"القيد {original.Number} بعملة {original.Currency}؛ لا يُعدَّل بعملة {currency.Code}.");

        CheckLines(currency, lines);
        // طلب بلا تغيير يُرفض فلا تنشأ نسخة تطابق الأصل.
        if (cleanDescription == original.Description
            && lines.SequenceEqual(original.Lines))
            throw new DomainException($"لم يتغيّر شيء في القيد {original.Number}.");

        // The ledger produces the revision number, which is logged along with the reason.
        var revision = ledger.Revise(original, [.. lines], cleanDescription, why, stamp, requestedBy);
        log.Record(stamp, "Journal.Edited", "JournalEntry", original.Number.ToString(), $"{revision.Revision}: {why}");
        return revision;
    }

    /// <summary>
    /// Cancels a posted entry through the ledger after the same eligibility and reason checks as an
    /// edit. No new lines are created.
    /// </summary>
    public JournalRevision Cancel(long entryNumber, string? reason, string? requestedBy = null)
    {
        var stamp = audit.Stamp();
        var (original, why) = Correctable(entryNumber, reason, edit: false);

        var revision = ledger.Cancel(original, why, stamp, requestedBy);
        log.Record(stamp, "Journal.Cancelled", "JournalEntry", original.Number.ToString(), why);
        return revision;
    }

    /// <summary>
    /// حسابات الذمم هي وحدها التي يُحدَّد عليها الطرف، وكل سطر على حساب ذمم يحمل طرفًا معرّفًا.
    /// ومع <paramref name="requireActive"/> يُرفض الطرف الموقوف.
    /// </summary>
    private void CheckParty(JournalLine line, IReadOnlySet<string> partyAccounts, bool requireActive)
    {
        // A party account line needs a known party, and with requireActive a suspended one is
        // refused. Any other line must carry no party at all, not even an empty string.
        if (partyAccounts.Contains(line.AccountCode))
        {
            if (string.IsNullOrWhiteSpace(line.PartyCode))
                throw new DomainException(
                    $"الحساب {line.AccountCode} حساب ذمم؛ يُحدَّد الطرف على سطره.");

            var party = parties.Find(line.PartyCode)
                        ?? throw new DomainException($"طرف غير معرّف: {line.PartyCode}");
            if (requireActive && !party.IsActive)
                throw new DomainException($"الطرف {party.Code} موقوف؛ لا يُستعمل في قيد جديد.");
        }
        else if (line.PartyCode is not null)
        {
            throw new DomainException(
                $"الحساب {line.AccountCode} ليس حساب ذمم؛ الطرف يُسجَّل على حسابات الذمم وحدها.");
        }
    }

    /// <summary>
    /// يعكس قيدًا قائمًا بقيد جديد معاكس الجهة في التاريخ المعطى، ولا يُعكس قيد معكوس أو ملغى.
    /// </summary>
    public JournalEntry Reverse(long entryNumber, DateOnly date, string reason)
    {
        var stamp = audit.Stamp();
        // The period check uses the reversal date, not the original's date, so an entry in a
        // closed period can still be reversed into an open one.
        calendar.EnsurePostable(date);

        var original = ledger.Get(entryNumber);
        // Reversing checks the reversed and cancelled flags but not ReversalOfEntryNumber.
        if (original.IsReversed)
            throw new DomainException($"القيد {original.Number} معكوس بالفعل بالقيد {original.ReversedByEntryNumber}.");
        if (original.IsCancelled)
            throw new DomainException($"القيد {original.Number} ملغى؛ لا يُعكس.");

        var lines = original.Lines
            .Select(l => new JournalLine(l.AccountCode,
                l.Side == Side.Debit ? Side.Credit : Side.Debit,
                l.Amount, $"عكس: {l.Description}", l.PartyCode))
            .ToList();

        var entry = new JournalEntry(
            ledger.NextNumber(), date, "JournalReversal",
            original.Number.ToString(), original.DocumentNumber,
            $"عكس القيد {original.Number} — {reason}", lines, stamp)
        {
            ReversalOfEntryNumber = original.Number,
        };

        ledger.Append(entry);
        // The original is marked only after the reversal is appended, so it is never flagged as
        // reversed by an entry that is not in the ledger.
        original.MarkReversed(entry.Number);
        log.Record(stamp, "Journal.Reversed", "JournalEntry", original.Number.ToString(), $"بالقيد {entry.Number}: {reason}");
        return entry;
    }
}
