namespace PublishingERP.Domain;

/// <summary>توحيد كتابة الباركودات والردمك قبل التسليم للعرض أو قاعدة البيانات.</summary>
public static class Barcodes
{
    /// <summary>
    /// يحذف المسافات والشرطات والنقاط، ويتحقق من رقم الفحص؛ الردمك 10 يُحوَّل إلى 13.
    /// المدخل الفارغ يعطي null، والمدخل غير الصحيح يرمي DomainException.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Spaces, hyphens, dashes and dots are stripped; letters are uppercased so a lowercase x
        // check digit is accepted.
        var core = new string([.. text.Where(c =>
            !char.IsWhiteSpace(c) && c is not ('-' or '‐' or '–' or '.'))]).ToUpperInvariant();
        // X is allowed only as the tenth character of a 10-character ISBN.
        if (core.Any(c => !char.IsAsciiDigit(c) && c != 'X') || (core.Contains('X') && (core.Length != 10 || core.IndexOf('X') != 9)))
            throw new DomainException("الردمك / الباركود أرقام وحدها: «" + text.Trim() + "».");

        string twelveDigits;
        switch (core.Length)
        {
            // ردمك قديم 10: مرجّح 10..1 يجب قسمته على 11؛ بديله الردمك 13 ببادئة 978.
            case 10:
                if (!Isbn10Valid(core))
                    throw new DomainException("الردمك «" + text.Trim() + "» غير صحيح؛ راجع آخر رقم فيه.");
                // The old check digit is dropped and a new EAN check is computed over 978 plus the
                // first nine digits.
                twelveDigits = "978" + core[..9];
                return twelveDigits + EanCheck(twelveDigits);
            case 8 or 12 or 13:
                // For 8, 12 and 13 digits the last digit must equal the check of the others; the
                // input is returned unchanged.
                if (EanCheck(core[..^1]) != core[^1])
                    throw new DomainException(
                        "الردمك / الباركود «" + text.Trim() + "» غير صحيح؛ راجع آخر رقم فيه.");
                return core;
            default:
                throw new DomainException(
                    "الردمك 13 رقمًا (أو 10 للقديم)، والباركود التجاري 8 أو 12 أو 13: «" + text.Trim() + "».");
        }
    }

    /// <summary>للمدخل الذي قد يكون فارغًا؛ لا يرمي.</summary>
    public static string? TryNormalize(string? text)
    {
        // Any invalid input yields null, the same as blank input, so callers cannot tell the two
        // apart.
        try { return Normalize(text); }
        catch (DomainException) { return null; }
    }

    private static char EanCheck(string digits)
    {
        // مرجّح 3,1,3,1 من اليمين؛ هذه الخوارزمية مشتركة بين EAN-8/12/13 والردمك 13.
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
            sum += (digits[digits.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        // Example: weighted sum 87 gives (10 - 7) % 10 = 3; a sum ending in 0 gives 0, not 10.
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static bool Isbn10Valid(string s)
    {
        var sum = 0;
        for (var i = 0; i < 10; i++)
        {
            // X counts as 10, valid only in the last position.
            var v = i == 9 && s[i] == 'X' ? 10 : s[i] - '0';
            // Weights run from 10 down to 1; the ISBN is valid when the total is divisible by 11.
            sum += v * (10 - i);
        }
        return sum % 11 == 0;
    }
}
