using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Amounts of money written out in words with their currency, in Arabic when the interface reads right to
/// left and in English otherwise; the words themselves come from the language set.
/// </summary>
public static class AmountInWords
{
    private static string[] List(string key) => Texts.Get(key).Split('|');

    private static string[] Ones => List("Words.Ones");
    private static string[] Teens => List("Words.Teens");
    private static string[] OnesFeminine => List("Words.OnesFeminine");
    private static string[] TeensFeminine => List("Words.TeensFeminine");
    private static string[] Tens => List("Words.Tens");
    private static string[] Hundreds => List("Words.Hundreds");
    private static string And => Texts.Get("Words.And");

    /// <summary>
    /// The "and" joins the parts with no space after it, since in Arabic the conjunction is
    /// attached to the word that follows; for example "one hundred" and "five" give "one hundred
    /// and-five".
    /// </summary>
    private static string Join(System.Collections.Generic.IEnumerable<string> parts) => string.Join(" " + And, parts);

    private static string Below1000(int n, bool construct = false, bool feminine = false)
    {
        var ones = feminine ? OnesFeminine : Ones;
        var teens = feminine ? TeensFeminine : Teens;
        var parts = new System.Collections.Generic.List<string>();
        int h = n / 100, r = n % 100;
        // Two hundred has its own construct form only when a noun follows straight after it, that
        // is, when construct is set and nothing follows in the tens and ones.
        if (h > 0) parts.Add(h == 2 && construct && r == 0 ? Texts.Get("Words.TwoHundredConstruct") : Hundreds[h]);
        if (r > 0)
        {
            if (r < 10) parts.Add(ones[r]);
            else if (r < 20) parts.Add(teens[r - 10]);
            else parts.Add(r % 10 == 0 ? Tens[r / 10] : (feminine && r % 10 == 1 ? Texts.Get("Words.CompoundOneFeminine") : ones[r % 10]) + " " + And + Tens[r / 10]);
        }
        return Join(parts);
    }

    /// <summary>One and two take the noun's own forms; 3–10 take the plural, 11–99 the accusative, the rest the singular.</summary>
    private static string Counted(long n, string key, System.Func<long, string> number, bool oneAfter, bool construct = false)
    {
        string F(string form) => Texts.Get(key + "." + form);
        // When oneAfter is set, "one" follows the noun, as in "one dinar", and agrees with the
        // noun's gender.
        if (n == 1) return oneAfter ? F("Singular") + " " + (Feminine(key) ? OnesFeminine : Ones)[1] : F("Singular");
        if (n == 2) return construct ? F("DualConstruct") : F("Dual");
        long r = n % 100;
        // The 3–10 rule covers n up to 10, and also larger numbers whose last two digits are 3–10;
        // for example 105 and 1003 both take the plural.
        if (n <= 10 || r is >= 3 and <= 10) return number(n) + " " + F("Plural");
        // A construct form drops the accusative, so for example 11 thousand before a noun takes
        // the singular.
        return r is >= 11 and <= 99 && !construct ? number(n) + " " + F("Accusative") : number(n) + " " + F("Singular");
    }

    private static bool Feminine(string key) => Texts.Has(key + ".Feminine");

    /// <summary>Whole numbers to Arabic words, feminine where the noun asks; a zero reads as the word for none.</summary>
    public static string Number(long n, bool beforeNoun = false, bool feminine = false)
    {
        if (n == 0) return Texts.Get("Words.Zero");
        var parts = new System.Collections.Generic.List<string>();
        int low = (int)(n % 1000);
        var scales = new[] { (1_000_000_000L, "Words.Billion"), (1_000_000L, "Words.Million"), (1000L, "Words.Thousand") };
        for (int i = 0; i < scales.Length; i++)
        {
            var (value, noun) = scales[i];
            int count = (int)(n / value % 1000);
            if (count == 0) continue;
            // Closing is true only for the lowest non-zero scale with nothing after it; for
            // example 3,000,000 gives construct "million", while 3,000,005 does not.
            bool closing = low == 0 && scales.Skip(i + 1).All(x => n / x.Item1 % 1000 == 0);
            parts.Add(Counted(count, noun, c => Below1000((int)c, true), false, beforeNoun && closing));
        }
        if (low > 0) parts.Add(Below1000(low, beforeNoun, feminine));
        return Join(parts);
    }

    /// <summary>The amount in words with its counted currency and minor unit, in Arabic when the language set reads right to left; in any other language it is the English amount in words.</summary>
    public static string Of(decimal amount, Currency currency)
    {
        if (!Texts.IsRightToLeft) return English(amount, currency);
        // Rounding comes before the sign is dropped, so the whole and minor parts come from the
        // same rounded amount; a negative amount reads as its size.
        amount = System.Math.Abs(currency.Round(amount));
        long whole = (long)decimal.Truncate(amount);
        long scale = 1; for (int i = 0; i < currency.Decimals; i++) scale *= 10;
        // The fraction is counted in minor units; for example 12.345 with 3 decimals gives scale
        // 1000 and fraction 345.
        long fraction = (long)((amount - whole) * scale);
        string key = "Currency." + currency.Code;
        // A currency the language set has no names for is written by its code.
        string result = Texts.Has(key + ".Singular")
            ? Counted(whole, key, x => Number(x, true, Feminine(key)), true)
            : Number(whole) + " " + Display.Isolate(currency.Code);
        if (fraction == 0) return result;
        string tail = Texts.Has(key + ".Minor.Singular")
            ? Counted(fraction, key + ".Minor", x => Number(x, true, Feminine(key + ".Minor")), true)
            : Display.Isolate($"{fraction}/{scale}");
        // A purely minor amount drops the "zero" whole part.
        return whole == 0 ? tail : result + " " + And + tail;
    }

    private static string EnglishBelow1000(int n)
    {
        var parts = new System.Collections.Generic.List<string>();
        int h = n / 100, r = n % 100;
        if (h > 0) parts.Add(Hundreds[h]);
        if (r > 0)
        {
            if (r < 10) parts.Add(Ones[r]);
            else if (r < 20) parts.Add(Teens[r - 10]);
            else parts.Add(r % 10 == 0 ? Tens[r / 10] : Tens[r / 10] + "-" + Ones[r % 10]);
        }
        return string.Join(" ", parts);
    }

    /// <summary>Whole numbers to English words, for the amount in words outside a right-to-left language.</summary>
    public static string EnglishNumber(long n)
    {
        if (n == 0) return Texts.Get("Words.Zero");
        var groups = new System.Collections.Generic.List<string>();
        var scales = new[] { (1_000_000_000L, "Words.Billion"), (1_000_000L, "Words.Million"), (1000L, "Words.Thousand") };
        foreach (var (value, noun) in scales)
        {
            int count = (int)(n / value % 1000);
            if (count > 0) groups.Add(EnglishBelow1000(count) + " " + Texts.Get(noun + ".Singular"));
        }
        if (n % 1000 > 0) groups.Add(EnglishBelow1000((int)(n % 1000)));
        return string.Join(" ", groups);
    }

    // The English reading: the currency's English names where the English set has them, its code otherwise.
    private static string English(decimal amount, Currency currency)
    {
        // English takes the singular only for exactly one, so 0 and 2 and up use the plural.
        string Name(string k, long n) => Texts.Get(k + "." + (n == 1 ? "Singular" : "Plural"));
        amount = System.Math.Abs(currency.Round(amount));
        long whole = (long)decimal.Truncate(amount);
        long scale = 1; for (int i = 0; i < currency.Decimals; i++) scale *= 10;
        long cents = (long)((amount - whole) * scale);
        string key = "Currency." + currency.Code;
        // HasOwn checks the English set only, so an Arabic-only currency name never shows up
        // inside English words.
        string result = Texts.HasOwn("en", key + ".Singular")
            ? EnglishNumber(whole) + " " + Name(key, whole)
            : EnglishNumber(whole) + " " + Display.Isolate(currency.Code);
        if (cents == 0) return result;
        string tail = Texts.HasOwn("en", key + ".Minor.Singular")
            ? EnglishNumber(cents) + " " + Name(key + ".Minor", cents)
            : Display.Isolate($"{cents}/{scale}");
        return whole == 0 ? tail : $"{result} {Texts.Get("Words.And")} {tail}";
    }
}
