using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The one search every warehouse page shares: a name or a code finds the same article
/// wherever it is asked for.
/// </summary>
public static class WarehouseSearch
{
    /// <summary>Digits only — an ISBN typed with dashes still matches the bare figure.</summary>
    private static string Digits(string text) => new([.. (text ?? "").Where(c => char.IsAsciiDigit(c) || c is 'X' or 'x')]);

    /// <summary>
    /// An empty box shows everything; otherwise name or code — and the ISBN by its digits
    /// alone, so dashes never get in the keeper's way.
    /// </summary>
    public static bool Matches(StockItem item, string query)
    {
        // Name and code are matched after the same normalisation as the query.
        var q = CommandCatalog.Normalize(query);
        // An empty or blank query matches every article.
        if (q.Length == 0) return true;
        if (CommandCatalog.Normalize(item.Id).Contains(q)) return true;
        if (CommandCatalog.Normalize(Names.Of(item)).Contains(q)) return true;
        // Fewer than three digits would match too many ISBNs, so short figures only search name
        // and code.
        var digits = Digits(query);
        return digits.Length >= 3 && Digits(item.Isbn!).Contains(digits, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The one article a scanned code names exactly — by code, else by ISBN.</summary>
    public static StockItem? Exact(InventoryEngine inventory, string query)
    {
        // A scan must name one article exactly; partial matches are the job of Matches.
        var text = query.Trim();
        if (text.Length == 0) return null;
        var digits = Digits(text);
        var item = inventory.Items.FirstOrDefault(i => string.Equals(i.Id, text, StringComparison.OrdinalIgnoreCase));
        // An exact code wins over an ISBN; ten or more digits are needed before the ISBN is tried.
        if (item is null && digits.Length >= 10)                      // an ISBN, dashes or not
            item = inventory.Items.FirstOrDefault(i => Digits(i.Isbn!).Equals(digits, StringComparison.OrdinalIgnoreCase));
        return item;
    }
}
