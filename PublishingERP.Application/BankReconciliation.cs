/*
 * Reads a delimited bank statement into BankStatementLine records and reconciles them against one
 * account's ledger lines. BankStatementReader.Read checks each row's date and one-sided amount.
 * BankReconciliation.Reconcile keeps ledger lines by currency, period and account. It then pairs
 * each statement line, in date order, with the first unmatched ledger line of equal signed amount
 * within the day tolerance. Ledger lines left unpaired are appended. The report exposes matched,
 * statement-only and ledger-only views and their net difference.
 */
using System.Globalization;

namespace PublishingERP.Application;

/// <summary>أحد سطري الأستاذ المُسوَّى أمام كشف الحساب.</summary>
public sealed record ReconciliationRow(
    DateOnly Date, string Reference, string Description, decimal Amount,
    long? EntryNumber, string? DocumentNumber, bool InStatement, bool InLedger)
{
    /// <summary>
    /// Reconcile sets both flags only for paired rows, so this is true exactly for a statement line
    /// that found a ledger line.
    /// </summary>
    public bool IsMatched => InStatement && InLedger;
}

/// <summary>نتيجة التسوية.</summary>
public sealed record ReconciliationReport(
    string AccountCode, DateOnly? From, DateOnly? To,
    IReadOnlyList<ReconciliationRow> Rows, decimal LedgerBalance, decimal StatementNet)
{
    public IEnumerable<ReconciliationRow> Matched => Rows.Where(r => r.IsMatched);
    public IEnumerable<ReconciliationRow> OnlyInStatement => Rows.Where(r => r.InStatement && !r.InLedger);
    public IEnumerable<ReconciliationRow> OnlyInLedger => Rows.Where(r => r.InLedger && !r.InStatement);

    /// <summary>فرق التسوية = ما في الكشف غير المسجَّل − ما في السجل غير المسوَّى.</summary>
    public decimal Unmatched => OnlyInStatement.Sum(r => r.Amount) - OnlyInLedger.Sum(r => r.Amount);
}

/// <summary>قراءة كشف حساب من ملف نصي مفصول بالفواصل: التاريخ، المرجع، الوصف،
/// المدين، الدائن (سطر الرؤوس يُتخطَّى). التاريخ yyyy-MM-dd أو dd/MM/yyyy.</summary>
public static class BankStatementReader
{
    private static readonly string[] DateFormats = { "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "dd-MM-yyyy" };

    public static IReadOnlyList<BankStatementLine> Read(string text)
    {
        var lines = new List<BankStatementLine>();
        foreach (var row in DelimitedText.Read(text))
        {
            // Rows with fewer than four cells are skipped silently, because a date, a reference
            // and two trailing amount cells are needed.
            if (row.Cells.Count < 4) continue;
            if (!TryDate(row[0], out var date))
            {
                // A row whose first cell is not a date is skipped only when
                // DelimitedText.LooksLikeHeader accepts it given the date test; any other such row
                // aborts the whole read.
                if (DelimitedText.LooksLikeHeader(row, c => TryDate(c, out _))) continue;
                throw new Domain.DomainException($"السطر {row.Number}: تاريخ غير مقروء «{row[0]}».");
            }
            // Amounts come from the last two cells, so extra commas in the description do not
            // shift the debit and credit columns.
            var debit = DelimitedText.Number(row.Cells[^2], row.Number, "المبلغ");
            var credit = DelimitedText.Number(row.Cells[^1], row.Number, "المبلغ");
            if (debit < 0 || credit < 0)
                throw new Domain.DomainException($"السطر {row.Number}: المبلغ لا يكون سالبًا.");
            if (debit > 0 && credit > 0)
                throw new Domain.DomainException($"السطر {row.Number}: مبلغ في المدين أو في الدائن، لا فيهما.");
            if (debit == 0 && credit == 0)
                throw new Domain.DomainException($"السطر {row.Number}: بلا مبلغ.");
            // The description joins every cell between the reference and the two amounts. With six
            // cells, cells 2 and 3 are joined by a space; with exactly four cells it is empty.
            var description = string.Join(" ", row.Cells.Skip(2).Take(row.Cells.Count - 4)).Trim();
            lines.Add(new BankStatementLine(date, row[1], description, debit, credit));
        }
        if (lines.Count == 0) throw new Domain.DomainException("لا سطور مقروءة في الكشف.");
        return lines;
    }

    /// <summary>
    /// Null is treated as empty and trimmed, and only the listed formats are accepted, read with
    /// the invariant culture.
    /// </summary>
    private static bool TryDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact((text ?? "").Trim(), DateFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}

/// <summary>تسوية سطور الكشف بسطور الأستاذ في حساب بنكي واحد: مطابقة بالمبلغ واتجاهه
/// وفارق تاريخ محتمل، ثم تقرير ما لم يُطابَق من الطرفين.</summary>
public static class BankReconciliation
{
    /// <summary>فارق التاريخ الافتراضي المحتمل بين تاريخ القيد وتاريخ المعاملة في الكشف.</summary>
    public const int DefaultToleranceDays = 2;

    public static ReconciliationReport Reconcile(
        Domain.Ledger ledger,
        string accountCode,
        string currency,
        IReadOnlyList<BankStatementLine> statement,
        DateOnly? from = null,
        DateOnly? to = null,
        int toleranceDays = DefaultToleranceDays)
    {
        // سطور الأستاذ: قيود العملة ضمن الفترة، مقتصرة على الحساب المطلوب.
        var ledgerLines = ledger.Entries
            .Where(e => string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase)
                        && (from is null || e.Date >= from)
                        && (to is null || e.Date <= to))
            .SelectMany(e => e.Lines.Where(l => string.Equals(l.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
                .Select(l => (e.Date, e.Number, e.DocumentNumber,
                    Description: l.Description ?? e.Description, l.Signed)))
            .OrderBy(x => x.Date).ThenBy(x => x.Number)
            .ToList();

        var ledgerMatched = new bool[ledgerLines.Count];
        var rows = new List<ReconciliationRow>();

        // Statement lines outside the period are ignored, matching the ledger filter, and are
        // taken earliest first.
        foreach (var s in statement.Where(s => (from is null || s.Date >= from) && (to is null || s.Date <= to))
                                   .OrderBy(s => s.Date))
        {
            // أول سطر غير مسوَّى بالاتجاه نفسه والمبلغ نفسه، ضمن ± toleranceDays.
            var bestIndex = -1;
            for (var i = 0; i < ledgerLines.Count; i++)
            {
                // Comparing Signed requires the same amount and the same direction; already paired
                // ledger lines are passed over.
                if (ledgerMatched[i] || ledgerLines[i].Signed != s.Signed) continue;
                // For example, a ledger line on day 10 and a statement line on day 12 give a gap
                // of 2, which is within the default tolerance of 2; day 13 would be rejected.
                var gap = Math.Abs(ledgerLines[i].Date.DayNumber - s.Date.DayNumber);
                if (gap > toleranceDays) continue;
                bestIndex = i;
                break;          // الأستاذ مُرتَّب زمنيًا، فيؤخذ أول سطر ضمن الفارق
            }
            if (bestIndex >= 0)
            {
                // Marking the line stops it pairing twice, so two equal statement amounts each
                // need their own ledger line.
                ledgerMatched[bestIndex] = true;
                var l = ledgerLines[bestIndex];
                rows.Add(new ReconciliationRow(s.Date, s.Reference, s.Description, s.Signed,
                    l.Number, l.DocumentNumber, InStatement: true, InLedger: true));
            }
            else
            {
                rows.Add(new ReconciliationRow(s.Date, s.Reference, s.Description, s.Signed,
                    null, null, InStatement: true, InLedger: false));
            }
        }

        for (var i = 0; i < ledgerLines.Count; i++)
        {
            if (ledgerMatched[i]) continue;
            var l = ledgerLines[i];
            // Unpaired ledger rows use the document number as their reference, or an empty string
            // when there is none.
            rows.Add(new ReconciliationRow(l.Date, l.DocumentNumber ?? "", l.Description, l.Signed,
                l.Number, l.DocumentNumber, InStatement: false, InLedger: true));
        }

        // The balance is only the sum of the filtered lines within the period, with no opening
        // balance added.
        var balance = ledgerLines.Sum(l => l.Signed);
        var statementNet = statement
            .Where(s => (from is null || s.Date >= from) && (to is null || s.Date <= to))
            .Sum(s => s.Signed);
        // Within a date, statement-only rows have no entry number and sort after the numbered rows
        // because of long.MaxValue.
        return new ReconciliationReport(accountCode, from, to,
            rows.OrderBy(r => r.Date).ThenBy(r => r.EntryNumber ?? long.MaxValue).ToList(),
            balance, statementNet);
    }
}
