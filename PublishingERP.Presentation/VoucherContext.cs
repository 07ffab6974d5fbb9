using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Shared parsing and formatting for the data-entry screens.</summary>
internal static class VoucherText
{
    /// <summary>Blank → zero; otherwise the invariant parse of the Western digits
    /// (the caller decides what to do about "unparsable").</summary>
    public static bool TryAmount(string text, out decimal amount)
    {
        // Amount is set first, so a blank input reports success with zero instead of an unset
        // value.
        amount = 0m;
        var trimmed = Display.Western(text).Trim();
        return trimmed.Length == 0
            || decimal.TryParse(
                trimmed,
                NumberStyles.Number | NumberStyles.AllowParentheses,
                CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>Required date→Display.TryParseDate, with the standard message.</summary>
    public static DateOnly Date(string text)
    {
        if (!Display.TryParseDate(text, out var date))
            throw new DomainException(Texts.Get("Voucher.DateInvalid"));
        return date;
    }

    /// <summary>Optional date: blank → NULL, otherwise Display.TryParseDate.</summary>
    public static DateOnly? OptionalDate(string text) =>
        string.IsNullOrWhiteSpace(text) ? null : Date(text);

    /// <summary>
    /// Positive values read as debit and negative as credit; the number itself is always shown
    /// unsigned, e.g. -12.5 → "12.50 Cr" for two decimals.
    /// </summary>
    public static string Side(decimal v, int d) =>
        v == 0 ? "0" : Display.Money(Math.Abs(v), d) +
                       " " + Texts.Get(v > 0 ? "Ledger.Dr" : "Ledger.Cr");

    /// <summary>Money without a side, for the document's own totals.</summary>
    public static string Total(decimal v, int d) => v == 0 ? "0" : Display.Money(v, d);

    /// <summary>Signed money with words for up/down ("increase"/"decrease").</summary>
    public static string Delta(decimal v, int d, string upKey, string downKey) =>
        v == 0 ? "0"
            : Display.Money(Math.Abs(v), d) + " " + Texts.Get(v > 0 ? upKey : downKey);

    /// <summary>Signed quantity with words, for the quantity screens.</summary>
    public static string DeltaQuantity(decimal v, string upKey, string downKey) =>
        v == 0 ? "0"
            : Display.AsQuantity(Math.Abs(v)) + " " + Texts.Get(v > 0 ? upKey : downKey);

    /// <summary>Active parties, optionally with a leading "no party" entry.</summary>
    public static IReadOnlyList<Choice<string>> PartyChoices(
        ErpSession s, bool withNone, PartyRoles? role = null) =>
        s.Kernel.Parties.All
         .Where(p => p.IsActive && (role is null || p.Roles.HasFlag(role.Value)))
         .OrderBy(p => p.Code, StringComparer.Ordinal)
         .Select(p => new Choice<string>(p.Code, p.Code + " — " + Names.Of(p)))
         .Prepend(withNone ? new Choice<string>(null, Texts.Get("Voucher.NoParty")) : null!)
         .Where(c => c is not null)
         .ToList();

    /// <summary>The nominated warehouse, or the first active one.</summary>
    public static Choice<string>? DefaultWarehouse(IReadOnlyList<Choice<string>> choices) =>
        choices.FirstOrDefault(w => string.Equals(w.Value, "WH-MAIN", StringComparison.OrdinalIgnoreCase))
        ?? choices.FirstOrDefault();

    public static string PartyName(ErpSession s, string code) =>
        Names.Party(s, code);
}

/// <summary>One row of a document list or of what-it-affects.</summary>
public sealed record VoucherRowView(
    string DocumentId, string Number, string Date, string Party,
    string Account, string Amount, string Description);
