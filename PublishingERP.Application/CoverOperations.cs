using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// The name a picture must have to be a cover.
/// <para>
/// The ISBN is <b>checked</b>, because a single mistyped digit is how two books end up sharing one
/// cover. Items without a valid ISBN fall back to their own code, provided that code is safe as a
/// file name.</para>
/// </summary>
public static class CoverNames
{
    /// <summary>Digits only, 13 of them, check digit verified. <c>null</c> when it is not one.</summary>
    public static string? Isbn13(string? text)
    {
        // Separators such as hyphens and spaces are dropped; only digits and X survive,
        // upper-cased so x and X compare alike.
        var digits = new string((text ?? "").Where(c => char.IsAsciiDigit(c) || c is 'X' or 'x').ToArray())
            .ToUpperInvariant();
        // ISBN-10 → 978-prefixed 13. The two notations of one book must name the same file.
        if (digits.Length == 10)
        {
            if (!Valid10(digits)) return null;
            // The first nine digits keep their order and the old check digit is replaced, e.g.
            // 0306406152 gives 978030640615 plus check 7, 9780306406157.
            var n = "978" + digits[..9];
            return n + Check13(n).ToString(CultureInfo.InvariantCulture);
        }
        // X is only a legal ISBN-10 check digit, so a 13-character string containing it is
        // rejected.
        if (digits.Length != 13 || digits.Contains('X')) return null;
        return digits[12] - '0' == Check13(digits[..12]) ? digits : null;
    }

    private static int Check13(string twelve)
    {
        var sum = 0;
        // Weights alternate 1,3,1,3… from the first digit.
        for (var i = 0; i < 12; i++) sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer % 10 turns a remainder of 0 into check digit 0 instead of 10.
        return (10 - sum % 10) % 10;
    }

    /// <summary>A book's own ISBN-10: weights 10..1, divisible by 11, final digit may be X.</summary>
    private static bool Valid10(string ten)
    {
        var sum = 0;
        for (var i = 0; i < 10; i++)
        {
            var c = ten[i];
            // X stands for 10 and is allowed only in the last position.
            if (c == 'X' && i != 9) return false;
            sum += (c == 'X' ? 10 : c - '0') * (10 - i);
        }
        return sum % 11 == 0;
    }

    /// <summary>A name that is safe as a path segment AND a URL segment AND a file name, whatever the OS.</summary>
    public static bool SafeCode(string code) =>
        code.Length is > 0 and <= 60 && code.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The file name a picture needs for this item, or <c>null</c> if the item cannot have one.</summary>
    public static string? For(StockItem item) =>
        Isbn13(item.Isbn) is { } number ? number
        : SafeCode(item.Id) ? item.Id
        : null;

    /// <summary>
    /// Which item a picture is about, by its name. <paramref name="fileName"/> without extension may be an
    /// ISBN or a code — and the ISBN wins, because a picture is of the <i>book</i>, and renaming an item's
    /// code must not orphan its cover.
    /// </summary>
    public static StockItem? Match(IEnumerable<StockItem> items, string fileName)
    {
        // Trimmed so a stray space around the name still matches.
        var stem = Path.GetFileNameWithoutExtension(fileName).Trim();
        // Materialized once because the sequence is searched by one of two predicates.
        var list = items.ToList();
        // A stem that parses as an ISBN is only ever matched by ISBN, never by code, even if no
        // item carries it.
        if (Isbn13(stem) is { } isbn)
            return list.FirstOrDefault(i => Isbn13(i.Isbn) == isbn);
        // Codes match case-insensitively, consistent with the case-insensitive suffix check in
        // SetCover.
        return list.FirstOrDefault(i => string.Equals(i.Id, stem, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Puts a cover's address on the item.
/// </summary>
public sealed class CoverOperations
{
    /// <summary>A cover is a thumbnail. Sixteen megabytes of a "cover" is the source image, not the cover.</summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    private readonly CoverRegistry _covers;
    private readonly InventoryEngine _inventory;
    private readonly UnitOfWork _transaction;
    private readonly AuditContext _audit;

    public CoverOperations(CoverRegistry covers, InventoryEngine inventory, UnitOfWork transaction,
        AuditContext audit)
    {
        _covers = covers;
        _inventory = inventory;
        _transaction = transaction;
        _audit = audit;
    }

    public CoverRegistry Registry => _covers;

    /// <summary>Sets an item's cover. Returns the address that took effect.</summary>
    public string SetCover(ItemCover cover) => _transaction.Run("SetCover", () =>
    {
        // A null item id is looked up as empty text, so it reaches the same unknown-item error.
        var item = _inventory.FindItem(cover.ItemId ?? "")
            ?? throw new DomainException("صنف غير معرّف: " + cover.ItemId);
        var name = CoverNames.For(item)
            ?? throw new DomainException("الصنف " + item.Id + " بلا ISBN صحيح ولا كود يصلح اسمًا لصورة غلافه.");

        // The file name is part of the address, so a cover that does not end in the item's own name is
        // the same class of error as a cover for the wrong book — the path still exists, so only a
        // check catches it.
        if (!Uri.TryCreate(cover.Url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new DomainException("رابط الغلاف ليس رابط HTTPS.");
        // Only a .jpg named by the item's ISBN or code is accepted, e.g.
        // /covers/9780306406157.jpg.
        if (!u.AbsolutePath.EndsWith("/" + name + ".jpg", StringComparison.OrdinalIgnoreCase))
            throw new DomainException("رابط الغلاف لا ينتهي باسم ملف الصنف " + item.Id + ".");
        // Upper-case hex is rejected, so every stored digest has one spelling and compares as
        // plain text.
        if (cover.Sha256 is null || cover.Sha256.Length != 64 || !cover.Sha256.All(char.IsAsciiHexDigitLower))
            throw new DomainException("بصمة الغلاف ليست SHA-256.");
        // Zero-byte covers are rejected as well as oversized ones.
        if (cover.Bytes is <= 0 or > MaxBytes)
            throw new DomainException("حجم الغلاف بعد التصغير أكبر من الحد.");

        var stamp = _audit.Stamp();
        // The normalized absolute URI is stored and returned, not the caller's text, and the
        // item's own id replaces the one passed in.
        var written = new ItemCover(item.Id, u.AbsoluteUri, cover.Sha256, cover.Bytes, stamp.UserId, stamp.AtUtc);
        _covers.Put(written);
        return written.Url;
    });
}

/// <summary>
/// One data row with its <b>source row number</b>, so a per-row error can point at the row to fix.
/// </summary>
public sealed record DelimitedRow(int Number, IReadOnlyList<string> Cells)
{
    /// <summary>The cell in this file's own header column, or empty if the column is absent.</summary>
    public string this[int index] => index >= 0 && index < Cells.Count ? Cells[index] : "";
}
