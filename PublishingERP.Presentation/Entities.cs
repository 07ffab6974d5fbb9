using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The name to show for an entity, in the language the user chose.
///
/// Every entity carries a second name that someone typed for it. Showing
/// that name while the name beside it, the column heading and the hint are
/// all in Arabic is not a mixed interface - it is a broken one.
/// </summary>
public static class Names
{
    private static string Pick(string name, string english)
        => !Texts.IsRightToLeft && !string.IsNullOrWhiteSpace(english)
            ? english.Trim()
            : DataText.Of(name);

    public static string Of(Account a) => Pick(a.Name, a.EnglishName);
    public static string Of(Party p) => Pick(p.Name, p.EnglishName);
    public static string Of(StockItem i) => Pick(i.Name, i.EnglishName);
    public static string Of(StockLocation l) => Pick(l.Name, l.EnglishName);
    public static string Of(Book b) => Pick(b.Title, b.EnglishName);
    public static string Of(Edition e) => Pick(e.Name, e.EnglishName);

    /// <summary>By code; the given name when the account is unknown.</summary>
    public static string Account(ErpSession s, string? code, string name)
    {
        // A null code skips the lookup; an unknown code falls back to the name that was passed in.
        var found = code is null ? null : s.Kernel.Chart.Find(code);
        return found is null ? DataText.Of(name) : Of(found);
    }

    public static string Party(ErpSession s, string? code)
    {
        // A null code gives an empty string, never null, so bound cells show blank.
        if (code is null)
            return "";
        var p = s.Kernel.Parties.Find(code);
        // An unknown party shows its bare code, so a deleted or foreign reference still reads as
        // something.
        return p is null ? code : Of(p);
    }

    public static string Item(ErpSession s, string? id)
    {
        if (id is null)
            return "";
        var i = s.Kernel.Inventory.FindItem(id);
        return i is null ? id : Of(i);
    }

    public static string Location(ErpSession s, string? id)
    {
        if (id is null)
            return "";
        var l = s.Kernel.Inventory.FindLocation(id);
        return l is null ? id : Of(l);
    }

    public static string Book(ErpSession s, string? id)
    {
        if (id is null)
            return "";
        var b = s.Kernel.Catalog.FindBook(id);
        return b is null ? id : Of(b);
    }
}

/// <summary>
/// What the numbering settings page shows for one counter: the scheme the
/// counter uses, the next number, and how far that number can still grow.
/// </summary>
/// <param name="Template">The scheme, as the user typed it.</param>
/// <param name="Sample">The number this company's next entry would get.</param>
/// <param name="Issued">Used out of what it could ever issue, and what is left.</param>
/// <param name="Scope">Whether one counter serves the headers or one per branch.</param>
public sealed record NumberingRowView(
    string Code, string Name, string Template,
    string Sample, string Issued, string Scope);
