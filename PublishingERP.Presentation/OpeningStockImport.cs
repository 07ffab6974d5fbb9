/*
 * Builds an opening-stock spreadsheet template and reads a filled copy back into checked rows.
 * Template assembles three sheets (balances prefilled with active items, a locations list, and
 * notes about the posted opening entry), and WriteTemplate saves them. Read opens the balances
 * sheet by its text-resource name, finds columns by their header titles, checks every row, and
 * either returns the rows or throws one DomainException listing the problems. TryNumber turns
 * Arabic-script digits and separators into numbers that Read can parse.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>بضاعة أول المدة من قالب Excel — an alternative to typing a long list line by line.</summary>
public sealed record OpeningStockImportRow(int Row, string ItemId, string LocationId, decimal Quantity, decimal Value);

/// <summary>Names the file, shapes it, and reads one filled in. It reads only — posting is
/// OpeningStockViewModel's.</summary>
public static class OpeningStockImport
{
    /// <summary>
    /// Sheet names and column titles come from the text resources on every access, and Read matches
    /// them exactly, so a file is readable only while these texts match those the template was
    /// written with.
    /// </summary>
    public static string FileName => Texts.Get("OpeningStock.Xlsx.FileName");
    private static string SheetBalances => Texts.Get("OpeningStock.Xlsx.Sheet");
    private static string SheetLocations => Texts.Get("OpeningStock.Xlsx.Locations");
    private static string SheetNotes => Texts.Get("OpeningStock.Xlsx.Notes");
    private static string HItem => Texts.Get("OpeningStock.Xlsx.Item");
    private static string HName => Texts.Get("OpeningStock.Xlsx.Name");
    private static string HKind => Texts.Get("OpeningStock.Xlsx.Kind");
    private static string HLocation => Texts.Get("OpeningStock.Xlsx.Location");
    private static string HQuantity => Texts.Get("OpeningStock.Xlsx.Quantity");
    private static string HValue => Texts.Get("OpeningStock.Value");

    /// <summary>Up to this many reasons are listed; the rest are counted.</summary>
    private const int MaxReported = 12;

    /// <summary>The template: every active item and location to fill from, and notes naming the posted
    /// opening entry with whether each stock account appears in it.</summary>
    public static IReadOnlyList<XlsxSheet> Template(ErpSession s)
    {
        var inv = s.Kernel.Inventory;
        // Only own locations, ordered by id, are offered to DefaultWarehouse; when it picks none,
        // the location cell is left empty.
        var firstWarehouse = VoucherText.DefaultWarehouse(inv.Locations
            .Where(l => l.Kind == LocationKind.Own).OrderBy(l => l.Id, StringComparer.Ordinal)
            .ToList().Select(l => new Choice<string>(l.Id, Names.Of(l))).ToList())?.Value ?? "";

        // Item rows fill only the first four columns, so quantity and value stay blank and Read
        // skips any row the user leaves untouched.
        var balances = new List<IReadOnlyList<object>> { new object[] { HItem, HName, HKind, HLocation, HQuantity, HValue } };
        foreach (var item in inv.Items.Where(i => i.IsActive).OrderBy(i => i.Kind).ThenBy(i => i.Id, StringComparer.Ordinal))
            balances.Add(new object[] { item.Id, item.Name, KindName(item.Kind), firstWarehouse });

        var locations = new List<IReadOnlyList<object>> { new object[] { HLocation, Texts.Get("Card.Name"), HKind } };
        foreach (var loc in inv.Locations.OrderBy(l => l.Kind).ThenBy(l => l.Id, StringComparer.Ordinal))
            locations.Add(new object[] { loc.Id, loc.Name, Texts.Get(loc.Kind == LocationKind.Own ? "OpeningStock.Xlsx.Own" : "OpeningStock.Xlsx.Consignment") });

        var notes = new List<IReadOnlyList<object>> { new object[] { Texts.Get("OpeningStock.Title") } };
        for (var i = 1; i <= 6; i++) notes.Add(new object[] { Texts.Get($"OpeningStock.Xlsx.Note{i}") });
        notes.Add(Array.Empty<object>());

        // Checking an empty line list yields only the per-account facts (code, name, whether it is
        // in the opening entry) that the notes show.
        var checks = s.OpeningStock.Check(Array.Empty<OpeningStockLine>());
        var posted = s.OpeningStock.OpeningEntry;
        if (posted is not null)
        {
            notes.Add(new object[] { Texts.Format("OpeningStock.Xlsx.Against", posted.Number ?? "", Display.Date(posted.Date)) });
            foreach (var c in checks) notes.Add(new object[] { c.AccountCode + " — " + c.AccountName, c.InOpeningEntry });
        }
        else notes.Add(new object[] { Texts.Get("OpeningStock.NoOpening") });

        // Column 3 is the location column of the balances header; the width arrays match each
        // sheet's column count (six, three and two).
        return new[]
        {
            new XlsxSheet(SheetBalances, balances, new[] { 18.0, 40, 12, 16, 12, 26 }) { ListColumn = (3, SheetLocations, inv.Locations.Count) },
            new XlsxSheet(SheetLocations, locations, new[] { 16.0, 36, 22 }),
            new XlsxSheet(SheetNotes, notes, new[] { 110.0, 18 }) { IsNotes = true },
        };
    }

    /// <summary>Writes the template to <paramref name="path"/>, creating the folder first.</summary>
    public static void WriteTemplate(ErpSession s, string path)
    {
        // GetFullPath lets a bare file name resolve to the current folder; a root path gives no
        // folder, so nothing is created.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var stream = File.Create(path);
        Xlsx.Write(stream, Template(s));
    }

    private static string KindName(StockItemKind kind)
        => Texts.Get(kind == StockItemKind.Book ? "OpeningStock.Xlsx.Book" : "OpeningStock.Xlsx.Material");

    /// <summary>Reads the filled file into the lines to load — or throws with every problem listed row by
    /// row. The worksheet is located by NAME, not position, so the worksheets may be reordered, and
    /// columns are found by their titles, so unknown columns are ignored.</summary>
    public static IReadOnlyList<OpeningStockImportRow> Read(ErpSession s, string path)
    {
        IReadOnlyList<IReadOnlyList<string>> rows;
        // Only these file and format errors become the friendly "unreadable" message; any other
        // exception propagates unchanged.
        try { using var stream = File.OpenRead(path); rows = Xlsx.ReadSheet(stream, SheetBalances); }
        catch (Exception e) when (e is InvalidDataException or XmlException or IOException or UnauthorizedAccessException)
        { throw new DomainException(Texts.Format("OpeningStock.Xlsx.Unreadable", Display.Isolate(Path.GetFileName(path)))); }

        if (rows.Count == 0) throw new DomainException(Texts.Get("OpeningStock.Xlsx.Empty"));

        var header = rows[0].Select(h => h.Trim()).ToList();
        var itemColumn = Column(HItem);
        var locationColumn = Column(HLocation);
        var quantityColumn = Column(HQuantity);
        var valueColumn = Column(HValue);

        // Ids match without regard to case, and inactive items are left out, so they are reported
        // as unknown.
        var itemsById = s.Kernel.Inventory.Items.Where(i => i.IsActive)
            .ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
        var locationsById = s.Kernel.Inventory.Locations.ToDictionary(l => l.Id, StringComparer.OrdinalIgnoreCase);

        var imported = new List<OpeningStockImportRow>();
        var errors = new List<string>();
        var picked = new HashSet<(string Item, string Location)>();
        // Index 0 is the header; excelRow is index + 1, so rows[1] is reported as row 2.
        for (var index = 1; index < rows.Count; index++)
        {
            var row = rows[index];
            var itemId = Cell(itemColumn, row);
            var locationId = Cell(locationColumn, row);
            var quantityText = Cell(quantityColumn, row);
            var valueText = Cell(valueColumn, row);
            // A row with both quantity and value blank is skipped even if it names an item, which
            // keeps the prefilled rows out.
            if (quantityText.Length == 0 && valueText.Length == 0) continue;   // a blank row is skipped
            var excelRow = index + 1;

            // Each row reports only its first problem, checked in this order.
            if (itemId.Length == 0) { Problem("OpeningStock.Xlsx.NoItem"); continue; }
            if (!itemsById.TryGetValue(itemId, out var item)) { Problem("OpeningStock.Xlsx.UnknownItem", itemId); continue; }
            if (locationId.Length == 0) { Problem("OpeningStock.Xlsx.NoLocation"); continue; }
            if (!locationsById.TryGetValue(locationId, out var location)) { Problem("OpeningStock.Xlsx.UnknownLocation", locationId); continue; }

            // Quantity must be above zero; value may be zero but not blank, so "5" with value "0"
            // is accepted while "5" with no value is refused.
            if (!TryNumber(quantityText, out var quantity) || quantity <= 0)
            { Problem("OpeningStock.Xlsx.BadQuantity", quantityText); continue; }
            if (valueText.Length == 0) { Problem("OpeningStock.Xlsx.NoValue"); continue; }
            if (!TryNumber(valueText, out var value) || value < 0)
            { Problem("OpeningStock.Xlsx.BadValue", valueText); continue; }

            // Keys use the stored ids in upper case, so "bk-1" and "BK-1" at one location collide;
            // the first is kept and the later row is reported.
            if (!picked.Add((item.Id.ToUpperInvariant(), location.Id.ToUpperInvariant())))
            { Problem("OpeningStock.Xlsx.Duplicate", item.Id, location.Id); continue; }

            imported.Add(new OpeningStockImportRow(excelRow, item.Id, location.Id, quantity, value));

            // The local function captures excelRow, so each message carries the row being checked.
            void Problem(string key, params object[] args) => errors.Add(Texts.Format("OpeningStock.Xlsx.Row", excelRow, Texts.Format(key, args)));
        }

        // With 15 problems, 12 are listed and one more line counts the other 3.
        if (errors.Count > 0)
        {
            var listed = errors.Take(MaxReported).ToList();
            if (errors.Count > MaxReported) listed.Add(Texts.Format("OpeningStock.Xlsx.More", errors.Count - MaxReported));
            throw new DomainException(Texts.Format("OpeningStock.Xlsx.Rejected", errors.Count) + "\n" + string.Join("\n", listed));
        }
        // A sheet whose data rows are all blank fails here, just as an empty sheet does.
        if (imported.Count == 0) throw new DomainException(Texts.Get("OpeningStock.Xlsx.Empty"));
        return imported;

        int Column(string title)
        {
            // The comparison is exact and case-sensitive against the trimmed header; with repeated
            // titles the first column wins.
            var found = header.FindIndex(h => string.Equals(h, title, StringComparison.Ordinal));
            if (found < 0) throw new DomainException(Texts.Format("OpeningStock.Xlsx.MissingColumn", title));
            return found;
        }

        // Rows shorter than the header give empty cells instead of failing.
        static string Cell(int column, IReadOnlyList<string> row) => column < row.Count ? row[column].Trim() : "";
    }

    /// <summary>A number that may carry a thousands grouping, and Arabic-Indic or Eastern Arabic-Indic
    /// digits with ٫ and ٬ (or ،) as separators, as Excel may write them. Spaces and direction marks are
    /// dropped, then the text is parsed invariantly.</summary>
    public static bool TryNumber(string text, out decimal value)
    {
        // Both Arabic-Indic digit ranges map by offset to ASCII, the Arabic decimal separator
        // becomes '.', and the thousands separator and Arabic comma become ','; "١٬٢٣٤٫٥" becomes
        // "1,234.5".
        var normalized = new string(text.Trim().Select(ch => ch switch
        {
            >= '٠' and <= '٩' => (char)('0' + (ch - '٠')),
            >= '۰' and <= '۹' => (char)('0' + (ch - '۰')),
            '٫' => '.',
            '٬' or '،' => ',',
            _ => ch,
        }).Where(ch => ch is not (' ' or '\u00A0' or '\u200E' or '\u200F' or '\u202A' or '\u202B' or '\u202C')).ToArray());
        // Invariant culture reads ',' as grouping and '.' as decimal, so "1,234.5" is 1234.5;
        // exponents and trailing signs are allowed, so "1E3" is 1000 and "5-" is -5, which Read
        // then refuses as a quantity.
        return decimal.TryParse(normalized, NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowThousands
                | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
            CultureInfo.InvariantCulture, out value);
    }
}
