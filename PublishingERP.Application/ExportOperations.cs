using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>ملف CSV جاهز للتنزيل: اسمه ونصه وعدد سطوره.</summary>
public sealed record ExportFile(string FileName, string Text, int Rows);

/// <summary>
/// <b>تصدير البيانات</b> إلى CSV: الأطراف والأصناف والحسابات والكتب وميزان المراجعة وسطور القيود.
/// <para>
/// العناوين تأتي من الواجهة، ويُتحقق هنا من أن عددها يطابق أعمدة كل سطر.
/// </para>
/// </summary>
public sealed class ExportOperations
{
    private readonly PartyRegistry _parties;
    private readonly InventoryEngine _inventory;
    private readonly ChartOfAccounts _chart;
    private readonly PublishingCatalog _catalog;
    private readonly Ledger _ledger;
    private readonly LedgerQueries _queries;
    private readonly Currency _currency;

    public ExportOperations(PartyRegistry parties, InventoryEngine inventory, ChartOfAccounts chart,
                            PublishingCatalog catalog, Ledger ledger, LedgerQueries queries, Currency baseCurrency)
        => (_parties, _inventory, _chart, _catalog, _ledger, _queries, _currency)
            = (parties, inventory, chart, catalog, ledger, queries, baseCurrency);

    /// <param name="headers">عناوين الأعمدة من الواجهة؛ إن كانت فارغة صدر الملف بلا ترويسة.</param>
    /// <param name="from">بداية الفترة لسطور القيود.</param>
    /// <param name="to">نهاية الفترة لسطور القيود، وتاريخ ميزان المراجعة.</param>
    public ExportFile Build(ExportKind kind, IReadOnlyList<string> headers, DateOnly? from, DateOnly? to)
    {
        // Every kind sorts by code or id with ordinal comparison, so the file order does not
        // depend on culture.
        var rows = kind switch
        {
            ExportKind.Parties => _parties.All
                .OrderBy(p => p.Code, StringComparer.Ordinal)
                .Select(p => new[] { p.Code, p.Name, p.TaxNumber ?? "", p.Phone ?? "", p.Email ?? "", p.Address ?? "" })
                .ToList(),
            ExportKind.Items => _inventory.Items
                .OrderBy(i => i.Id, StringComparer.Ordinal)
                .Select(i => new[] { i.Id, i.Name, i.Unit ?? "", Num(i.SalePrice), i.Isbn ?? "" })
                .ToList(),
            ExportKind.Accounts => _chart.All
                .OrderBy(a => a.Code, StringComparer.Ordinal)
                .Select(a => new[] { a.Code, a.Name, a.Type.ToString(), a.ParentCode ?? "", a.IsPostable ? "1" : "0" })
                .ToList(),
            ExportKind.Books => _catalog.Books
                .OrderBy(b => b.Id, StringComparer.Ordinal)
                .Select(b => new[] { b.Id, b.Title, b.AuthorPartyCode ?? "",
                                     b.AuthorPartyCode is null ? "" : _parties.Find(b.AuthorPartyCode)?.Name ?? "",
                                     _catalog.EditionsOf(b.Id).Count.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                .ToList(),
            ExportKind.TrialBalance => _queries.TrialBalance(_currency.Code, to).Rows
                .Select(l => new[] { l.Code, l.Name, Num(l.Debit), Num(l.Credit) })
                .ToList(),
            ExportKind.JournalLines => JournalRows(from, to),
            _ => throw new DomainException($"نوع تصدير غير معروف: {kind}."),
        };

        // A column-count mismatch stops the export rather than writing a misaligned file. With no
        // headers, this check is skipped.
        if (headers.Count > 0 && rows.Any(r => r.Length != headers.Count))
            throw new DomainException($"أعمدة التصدير {headers.Count} وسطوره بـ{rows.First(r => r.Length != headers.Count).Length}.");

        return new ExportFile($"{kind}.csv", Csv(headers, rows), rows.Count);
    }

    /// <summary>
    /// Both period bounds are inclusive, and a missing bound leaves that side open.
    /// </summary>
    private List<string[]> JournalRows(DateOnly? from, DateOnly? to) => _ledger.Entries
        .Where(e => (from is null || e.Date >= from) && (to is null || e.Date <= to))
        .OrderBy(e => e.Number)
        .SelectMany(e => e.Lines.Select((l, i) => new[]
        {
            e.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), e.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            e.DocumentNumber ?? "", (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
            l.AccountCode, _chart.All.FirstOrDefault(a => a.Code == l.AccountCode)?.Name ?? "", l.PartyCode ?? "",
            l.Side == Side.Debit ? Num(l.Amount.Amount) : "", l.Side == Side.Credit ? Num(l.Amount.Amount) : "",
            l.Description ?? e.Description,
        }))
        .ToList();

    /// <returns>المبلغ مقرّبًا بخانات عملة الأساس بصيغة ثابتة، أو نصًا فارغًا إن لم توجد قيمة.</returns>
    private string Num(decimal? v) => v is { } x
        ? _currency.Round(x).ToString("0.############", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>نص CSV: الترويسة إن وُجدت ثم السطور.</summary>
    internal static string Csv(IReadOnlyList<string> headers, IReadOnlyList<string[]> rows)
    {
        // With no headers, the output holds data rows only, and empty rows give an empty text.
        var output = new System.Text.StringBuilder();
        if (headers.Count > 0)
            output.Append(Line(headers));
        foreach (var row in rows)
            output.Append(Line(row));

        return output.ToString();
    }

    /// <summary>خلايا سطر واحد مفصولة بفواصل ومنتهية بـ CRLF.</summary>
    private static string Line(IReadOnlyList<string> cells)
        => string.Join(",", cells.Select(Cell)) + "\r\n";

    /// <summary>خلية تُقتبس إن حوت فاصلة أو فاصلة منقوطة أو علامة اقتباس أو سطرًا جديدًا أو جدولة،
    /// وتُضاعف علامات الاقتباس داخلها.</summary>
    private static string Cell(string? value)
    {
        var text = value ?? "";
        // Semicolons and tabs also trigger quoting, so the file still splits correctly when opened
        // with those delimiters.
        if (!text.Any(c => c is ',' or ';' or '"' or '\n' or '\r' or '\t'))
            return text;

        // Embedded quotes are doubled inside the surrounding quotes. For example, a"b becomes
        // "a""b".
        return "\"" + text.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
