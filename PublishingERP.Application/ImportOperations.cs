/*
 * Bulk-imports party and stock item cards from delimited text in three stages: a Read method turns
 * rows into domain records, a Preview method lists each record with its details and the message of
 * the first DomainException that would block it, and an Import method repeats the checks and saves
 * every card inside one UnitOfWork run. A blank code means a new card, while a non-blank code must
 * match an existing card. Codes repeated within the file are rejected only at import time.
 */
using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>الناتج: كم ضاف وكم حُدّث.</summary>
public sealed record ImportResult(int Added, int Updated)
{
    /// <summary>
    /// Equals the number of records passed to the import, since every record counts as either added
    /// or updated.
    /// </summary>
    public int Total => Added + Updated;
}

/// <summary>
/// الاستيراد الجماعي — بطاقات الجهات والأصناف من نص مفصول: يُقرأ، ثم يُعاين، ثم يُؤكَّد في معاملة واحدة.
/// الكود في الملف يحدّث بطاقة قائمة، والكود الفارغ يضيف بطاقة جديدة.
/// </summary>
public sealed class ImportOperations
{
    /// <summary>أعمدة تُقبل عنوانًا به لا بيانات.</summary>
    private static readonly string[] HeaderWords = { "الكود", "كود", "code", "id", "رمز" };

    private readonly MasterDataService _masterData;
    private readonly PartyRegistry _parties;
    private readonly InventoryEngine _inventory;
    private readonly UnitOfWork _transaction;

    public ImportOperations(MasterDataService masterData, PartyRegistry parties, InventoryEngine inventory, UnitOfWork transaction)
    {
        _masterData = masterData;
        _parties = parties;
        _inventory = inventory;
        _transaction = transaction;
    }

    // ===================== الجهات =====================

    public IReadOnlyList<Party> ReadParties(string? text, PartyRoles roles)
    {
        var list = new List<Party>();
        foreach (var row in DelimitedText.Read(text))
        {
            if (IsHeader(row)) continue;
            // A row blank in both the code and the name cell is skipped, so trailing empty lines
            // produce no card.
            if (row[0].Trim().Length == 0 && row[1].Trim().Length == 0) continue;
            list.Add(new Party(row[0], row[1], roles, Clean(row[2]), Clean(row[3]), Clean(row[4]), Clean(row[5])));
        }
        // A file holding nothing but a header row, or nothing at all, is refused here before any
        // preview is built.
        if (list.Count == 0) throw new DomainException("لا سطور مقروءة في الملف.");
        return list;
    }

    /// <summary>
    /// Details join the tax number, phone and email that are present, separated by an Arabic comma.
    /// </summary>
    public IReadOnlyList<ImportPreviewRow> Preview(IReadOnlyList<Party> parties) =>
        parties.Select((p, i) => Row(i + 1, p.Code, p.Name, string.Join("، ",
                new[] { p.TaxNumber, p.Phone, p.Email }.Where(x => !string.IsNullOrWhiteSpace(x))), Problem(p)))
            .ToList();

    public ImportResult ImportParties(IReadOnlyList<Party> parties) =>
        _transaction.Run("ImportParties", () =>
        {
            // The duplicate check runs before any save, so a doubled code aborts the whole run
            // rather than leaving a half-saved file.
            Duplicates(parties.Select(p => p.Code));
            foreach (var p in parties) Unknown(p.Code, _parties.Find((p.Code ?? "").Trim()) != null);
            // Counted from the incoming codes before saving. For example, 5 records with 2 blank
            // codes give ImportResult(2, 3).
            var added = parties.Count(p => (p.Code ?? "").Trim().Length == 0);
            foreach (var p in parties) _masterData.SaveParty(p);
            return new ImportResult(added, parties.Count - added);
        });

    // ===================== الأصناف =====================

    public IReadOnlyList<StockItem> ReadItems(string? text, StockItemKind kind)
    {
        var list = new List<StockItem>();
        foreach (var row in DelimitedText.Read(text))
        {
            if (IsHeader(row)) continue;
            if (row[0].Trim().Length == 0 && row[1].Trim().Length == 0) continue;
            // The row number and column label are passed so that a parse error can name its cell.
            // A price of zero is stored as null, meaning no sale price.
            var price = DelimitedText.Number(row[3], row.Number, "سعر البيع");
            list.Add(new StockItem(row[0], row[1], kind, null, Clean(row[2]), price == 0m ? null : price, Clean(row[4])));
        }
        if (list.Count == 0) throw new DomainException("لا سطور مقروءة في الملف.");
        return list;
    }

    /// <summary>
    /// The price is formatted with the invariant culture, so the preview shows the same digits and
    /// decimal point under any UI culture.
    /// </summary>
    public IReadOnlyList<ImportPreviewRow> Preview(IReadOnlyList<StockItem> items) =>
        items.Select((it, i) => Row(i + 1, it.Id, it.Name,
                string.Join("، ", new[] { it.Unit, it.Isbn, it.SalePrice?.ToString(CultureInfo.InvariantCulture) }
                    .Where(x => !string.IsNullOrWhiteSpace(x))), Problem(it)))
            .ToList();

    public ImportResult ImportItems(IReadOnlyList<StockItem> items) =>
        _transaction.Run("ImportItems", () =>
        {
            Duplicates(items.Select(i => i.Id));
            foreach (var i in items) Unknown(i.Id, _inventory.FindItem((i.Id ?? "").Trim()) != null);
            var added = items.Count(i => (i.Id ?? "").Trim().Length == 0);
            foreach (var i in items)
            {
                var saved = _masterData.SaveItem(i);
                // The Book is keyed by saved.Id, the id returned by SaveItem, so blank-code items
                // also get one. An existing Book is left untouched.
                if (StockItemKinds.HasPrintings(saved.Kind) && _masterData.BookOf(saved.Id) is null)
                    _masterData.SaveBook(new Book(saved.Id, saved.Name, null, null, null, saved.IsActive, saved.EnglishName));
            }
            return new ImportResult(added, items.Count - added);
        });

    // ===================== مساعدات =====================

    /// <summary>الكود في الملف غير الفارغ لا بد أن يطابق بطاقة قائمة؛ أما الفارغ فبطاقة جديدة يولّد البرنامج كودها.</summary>
    private static void Unknown(string? code, bool exists)
    {
        // A null code is treated as blank, which allows a new card.
        var c = (code ?? "").Trim();
        if (c.Length > 0 && !exists) throw new DomainException($"الكود {c} لا بطاقة له؛ اترك خانة الكود فارغة لبطاقة جديدة يولّد البرنامج كودها.");
    }

    /// <summary>الكود المكرّر في الملف خطأ فيه — وإلا غلبت كتابة الأخير الأول بصمت.</summary>
    private static void Duplicates(IEnumerable<string?> codes)
    {
        // Codes are trimmed and compared ignoring case, so "a1" and " A1 " collide. Blank codes
        // are excluded because any number of new cards may share them.
        var dup = codes.Select(c => (c ?? "").Trim()).Where(c => c.Length > 0)
            .GroupBy(c => c, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) throw new DomainException($"الكود {dup.Key} مكرّر في الملف.");
    }

    private static ImportPreviewRow Row(int number, string? code, string? name, string details, string? problem) =>
        new(number, code, name, details, problem);

    /// <summary>ما يجعل السطر غير قابل للتأكيد — فارغ يعني يُستورد.</summary>
    private string? Problem(Party p)
    {
        // The unknown-code check runs before CheckParty, so that message wins when both apply. The
        // thrown text becomes the preview's problem column.
        try { Unknown(p.Code, _parties.Find((p.Code ?? "").Trim()) != null); _masterData.CheckParty(p); return null; }
        catch (DomainException e) { return e.Message; }
    }

    private string? Problem(StockItem i)
    {
        // Same order as for parties: the existence of the code first, then the item's own checks.
        try { Unknown(i.Id, _inventory.FindItem((i.Id ?? "").Trim()) != null); _masterData.CheckItem(i); return null; }
        catch (DomainException e) { return e.Message; }
    }

    /// <summary>الخلية الفارغة تُقرأ null، وغيرها يُقصّ.</summary>
    private static string? Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>يتخطى سطر العناوين — سطر أول خليته الأولى كلمة عنوان فقط.</summary>
    private static bool IsHeader(DelimitedRow row) =>
        row.Number == 1 && HeaderWords.Contains(row[0].Trim(), StringComparer.OrdinalIgnoreCase);
}
