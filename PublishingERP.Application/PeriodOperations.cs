using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>العمليات الدورية على الحساب العام: إقفال الفترات وفتحها، وإقفال السنة المالية بترحيل نتيجتها إلى أرباح/خسائر مرحلة.</summary>
public sealed class PeriodOperations
{
    /// <summary>المصدر الذي يسم قيد إقفال السنة؛ به تُعرف السنوات المقفلة وقيدها.</summary>
    public const string YearCloseSource = "YearClose";

    private readonly FiscalCalendar _calendar;
    private readonly Ledger _ledger;
    private readonly ChartOfAccounts _chart;
    private readonly AccountMapping _mapping;
    private readonly PostingEngine _posting;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;

    /// <summary>ينشئ عمليات الدورة على التقويم والدفتر والدليل والمطابقة ومحرك الترحيل والمعاملة والعملة الأساسية.</summary>
    public PeriodOperations(FiscalCalendar calendar, Ledger ledger, ChartOfAccounts chart, AccountMapping mapping,
        PostingEngine posting, UnitOfWork transaction, Currency baseCurrency)
    {
        _calendar = calendar;
        _ledger = ledger;
        _chart = chart;
        _mapping = mapping;
        _posting = posting;
        _transaction = transaction;
        _currency = baseCurrency;
    }

    /// <summary>تقويم الفترات مع عدد قيود كل فترة، مرتبًا زمنيًا.</summary>
    public IReadOnlyList<PeriodRow> Periods() =>
        _calendar.Periods.OrderBy(p => p.Year).ThenBy(p => p.Month)
            .Select(p => new PeriodRow(p.Year, p.Month, p.IsClosed,
                _ledger.Entries.Count(e => e.Date.Year == p.Year && e.Date.Month == p.Month))).ToList();

    /// <summary>هل أُقفلت هذه السنة؟ بقيد إقفال غير معكوس، أو — إن لم يكن لها قيد إقفال ولا رصيد يُقفل — بإقفال
    /// فتراتها كلها وفتح السنة التالية، كما يتركها إقفالها بلا قيد. (يفصل بين إقفال الفترة وإقفال السنة.)</summary>
    public bool IsYearClosed(int year) => _ledger.Entries.Any(e =>
        e.SourceType == YearCloseSource && e.SourceId == year.ToString(CultureInfo.InvariantCulture) && !e.IsReversed)
        || (!_ledger.Entries.Any(e => e.SourceType == YearCloseSource && e.SourceId == year.ToString(CultureInfo.InvariantCulture))
            && _calendar.Periods.Any(p => p.Year == year + 1) && _calendar.Periods.Where(p => p.Year == year).All(p => p.IsClosed)
            && Nominal(ClosingDate(year)).Count == 0);

    /// <summary>يقفل فترة معيّنة منعًا للحركات داخلها.</summary>
    public void ClosePeriod(int year, int month) => _transaction.Run("ClosePeriod", () =>
    {
        var period = _calendar.For(new DateOnly(year, month, 1));
        if (period.IsClosed) throw new DomainException($"الفترة {period} مقفلة سلفًا.");
        period.Close();
    });

    /// <summary>يفتح فترة مقفلة؛ يُمنع فتح فترة سنة مقفلة بقيد إقفالها.</summary>
    public void ReopenPeriod(int year, int month) => _transaction.Run("ReopenPeriod", () =>
    {
        var period = _calendar.For(new DateOnly(year, month, 1));
        if (!period.IsClosed) throw new DomainException($"الفترة {period} مفتوحة.");
        // Reopening is refused while the year has an unreversed close entry. Once that entry is
        // reversed, its periods can be reopened.
        if (IsYearClosed(year))
            throw new DomainException($"السنة {year} مقفلة بقيد إقفالها؛ لا تُفتح فترة منها.");
        period.Reopen();
    });

    private string RetainedEarnings()
    {
        if (!_mapping.IsMapped("Equity.RetainedEarnings"))
            throw new DomainException("حساب الأرباح/الخسائر المرحلة غير مربوط؛ اربط الدور Equity.RetainedEarnings بحساب حقوق ملكية قبل إقفال السنة.");
        var code = _mapping.Resolve("Equity.RetainedEarnings");
        var account = _chart.Get(code);
        if (account.Type != AccountType.Equity || !account.IsPostable)
            throw new DomainException($"حساب الأرباح/الخسائر المرحلة {code} يكون حساب حقوق ملكية يقبل الترحيل.");
        return code;
    }

    /// <summary>تاريخ نهاية سنة: آخر يوم من آخر فترة معرّفة لتلك السنة.</summary>
    private DateOnly ClosingDate(int year)
    {
        var last = _calendar.Periods.Where(p => p.Year == year).OrderBy(p => p.Month).LastOrDefault()
                   ?? throw new DomainException($"لا فترات للسنة {year}.");
        // The closing date is the last day of the latest defined month. For example, if the last
        // period of 2024 is month 6, the date is 2024-06-30.
        return new DateOnly(year, last.Month, DateTime.DaysInMonth(year, last.Month));
    }

    /// <summary>أرصدة حسابات الإيرادات والمصروفات (الحسابات الصغرى فقط) حتى تاريخٍ معيّن.</summary>
    private List<(Account Account, decimal Balance)> Nominal(DateOnly asOf)
    {
        var balances = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Only entries in the base currency count toward the balances. Entries in other currencies
        // are left out of the close. Account codes are matched case-insensitively.
        foreach (var entry in _ledger.Entries.Where(e => e.Date <= asOf && string.Equals(e.Currency, _currency.Code, StringComparison.OrdinalIgnoreCase)))
            foreach (var line in entry.Lines)
                balances[line.AccountCode] = balances.GetValueOrDefault(line.AccountCode) + line.Signed;
        return _chart.All
            .Where(a => a.IsPostable && a.Type is AccountType.Revenue or AccountType.Expense)
            .Select(a => (Account: a, Balance: balances.GetValueOrDefault(a.Code)))
            .Where(x => x.Balance != 0m)
            .OrderBy(x => x.Account.Code, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>معاينة إقفال السنة: إجمالي الإيرادات والمصروفات وعدد الحسابات المقفولة — بلا قيد.</summary>
    public YearClosePreview Preview(int year)
    {
        var closingDate = ClosingDate(year);
        var nominal = Nominal(closingDate);
        return new YearClosePreview(year,
            -nominal.Where(x => x.Account.Type == AccountType.Revenue).Sum(x => x.Balance),
            nominal.Where(x => x.Account.Type == AccountType.Expense).Sum(x => x.Balance),
            nominal.Count,
            closingDate,
            IsYearClosed(year));
    }

    /// <summary>
    /// يقفل السنة المالية: يصفّر حسابات الإيرادات/المصروفات بقيدٍ واحد مرحّل تاريخه آخر يوم في السنة
    /// يُرحَّل ناتجه إلى الأرباح/الخسائر المرحلة، ثم يقفل كل فترات السنة ويفتح فترات السنة التالية.
    /// تُقفل السنوات بترتيبها.
    /// </summary>
    public JournalEntry? CloseYear(int year) => _transaction.Run("CloseYear", () =>
    {
        if (IsYearClosed(year)) throw new DomainException($"السنة {year} مقفلة سلفًا.");
        // Every earlier year that has any period must have an unreversed close entry. The earliest
        // year in the calendar passes because nothing precedes it.
        if (_calendar.Periods.Any(p => p.Year < year) && !_calendar.Periods.Where(p => p.Year < year).Select(p => p.Year).Distinct().All(IsYearClosed))
            throw new DomainException("تُقفل السنوات بترتيبها؛ أقفل السنة السابقة أولًا.");

        // The retained earnings mapping is resolved before anything is posted, so a bad mapping
        // fails with nothing written.
        var retained = RetainedEarnings(); // الربط قبل البدء: حسابٌ غير مربوط لا يُقفل سنة
        var closingDate = ClosingDate(year);
        var nominal = Nominal(closingDate);
        JournalEntry? entry = null;
        // When no revenue or expense account has a balance, nothing is posted and null is
        // returned. The periods are still closed, and IsYearClosed then counts the year closed.
        if (nominal.Count > 0)
        {
            var lines = nominal.Select(x => new JournalLine(
                    x.Account.Code,
                    x.Balance > 0 ? Side.Credit : Side.Debit, // عكس الرصيد يُصفّر الحساب
                    Money.Of(Math.Abs(x.Balance), _currency),
                    $"إقفال {x.Account.Name}",
                    null))
                .ToList();
            // The net is the sum of all nominal balances, and the retained earnings line takes the
            // opposite side so the entry balances. For example, revenue at -1000 and expenses at
            // 700 give a net of -300, which is a 300 credit (profit). A positive net is a loss and
            // is debited.
            var net = nominal.Sum(x => x.Balance);
            if (net != 0m)
                lines.Add(new JournalLine(
                    retained,
                    net > 0 ? Side.Debit : Side.Credit, // خسارة تخصم وربح يضاف
                    Money.Of(Math.Abs(net), _currency),
                    net > 0 ? $"خسارة السنة {year}" : $"ربح السنة {year}",
                    null));
            // The year is written as the source id with invariant culture, which is what
            // IsYearClosed matches against.
            entry = _posting.PostLines(closingDate, _currency, YearCloseSource, year.ToString(CultureInfo.InvariantCulture),
                null, $"قيد إقفال السنة المالية {year}", lines, YearCloseSource);
        }

        // The list is snapshotted with ToList before any period is closed.
        foreach (var period in _calendar.Periods.Where(p => p.Year == year && !p.IsClosed).ToList())
            period.Close();
        // Only the months of the next year that are missing are opened. Existing periods keep
        // their state.
        for (var m = 1; m <= 12; m++)
            if (!_calendar.Periods.Any(p => p.Year == year + 1 && p.Month == m))
                _calendar.Open(year + 1, m);
        return entry;
    });
}
