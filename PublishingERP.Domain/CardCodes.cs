namespace PublishingERP.Domain;

/// <summary>
/// مولّد الأكواد الحرة: بادئة + شرطة + رقم متزايد (مثل C-0001).
///
/// يُمرَّر إليه الأكواد القائمة؛ النتيجة تبدأ من أكبر رقم قائم بالبادئة نفسها + 1.
/// </summary>
public static class CardCodes
{
    /// <summary>بادئات أنواع الكيانات</summary>
    public const string Book = "BK";
    public const string RawMaterial = "RM";
    public const string Item = "IT";
    public const string EducationalAid = "EDU";
    public const string Location = "WH";
    /// <summary>
    /// Title shares the "BK" prefix with Book, so both draw numbers from one sequence when their
    /// codes are passed together.
    /// </summary>
    public const string Title = "BK";
    public const string Edition = "ED";
    public const string Contract = "CON";

    public static string PartyPrefix(PartyRoles roles) =>
        roles.HasFlag(PartyRoles.Author) ? "AUT" :
        roles.HasFlag(PartyRoles.Printer) ? "PRN" :
        roles.HasFlag(PartyRoles.Distributor) ? "DST" :
        roles.HasFlag(PartyRoles.Supplier) ? "SUP" : "CUS";

    /// <summary>بادئة الصنف حسب نوعه.</summary>
    public static string ItemPrefix(StockItemKind kind) => kind switch
    {
        StockItemKind.Book => Book,
        StockItemKind.RawMaterial => RawMaterial,
        StockItemKind.EducationalAid => EducationalAid,
        _ => Item
    };

    public static string Next(string prefix, IEnumerable<string> existing, int width = 4)
    {
        var p = prefix + "-";
        var nums = existing
            .Where(c => c.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            .Select(c => (Code: c, Tail: c[p.Length..], IsNum: int.TryParse(c[p.Length..],
                System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v), V: v))
            .Where(x => x.IsNum)
            .ToList();

        // With no numeric code under this prefix, numbering starts at 1 padded to width, e.g.
        // "IT-0001".
        if (nums.Count == 0)
            return p + 1.ToString(new string('0', width), System.Globalization.CultureInfo.InvariantCulture); // C-0001

        var last = nums.MaxBy(x => x.V);
        // The padding width follows the length of the highest existing code, not width: with
        // "C-00009" present the next code is "C-00010".
        return p + (last.V + 1).ToString(new string('0', last.Code.Length - p.Length), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// رقم حساب تلقائي حسب الشجرة: للجذر = أكبر جذر من أقصر منزلة بين الجذور + 1؛
    /// لأول ابن = كود الوالد + «10» للحساب الورقي أو «1» للمجموعة؛ وإلا يتبع الإخوة
    /// في منزلتهم الغالبة بخطوة 10 أو 1، متخطّياً كل كود محجوز.
    /// </summary>
    public static string NextAccount(ChartOfAccounts chart, string? parentCode, bool isPostable)
    {
        var taken = chart.All.Select(a => a.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // حساب جذري: أكبر جذر رقمي من أقصر منزلة + 1، ما دام لا يتجاوز تلك المنزلة.
        if (parentCode is null)
        {
            var roots = chart.All.Where(a => a.ParentCode is null && IsDigits(a.Code)).Select(a => a.Code).ToList();
            // الشجرة الخالية = منزلة واحدة.
            var width = roots.Count == 0 ? 1 : roots.Min(r => r.Length);

            // Only roots of the shortest width count: with roots 1..5 and 10, the next root is
            // "6".
            var next = roots.Where(r => r.Length == width).Select(long.Parse).DefaultIfEmpty(0).Max() + 1;
            var candidate = next.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // When the next number would need an extra digit (after root 9 at width 1), no root is
            // generated and the caller must nest the account instead.
            return candidate.Length <= width && !taken.Contains(candidate)
                ? candidate
                : throw new DomainException("لا رقم حرّ لحساب جذري جديد؛ أضف الحساب تحت جذر قائم.");
        }

        var siblings = chart.All
            .Where(a => string.Equals(a.ParentCode, parentCode, StringComparison.OrdinalIgnoreCase)
                        && a.Code.Length > parentCode.Length
                        && a.Code.StartsWith(parentCode, StringComparison.OrdinalIgnoreCase)
                        && IsDigits(a.Code[parentCode.Length..]))
            .Select(a => a.Code[parentCode.Length..])
            .ToList();

        // أول ابن تحت الأب: «10» للحساب الورقي و«1» للمجموعة.
        if (siblings.Count == 0)
        {
            // The first child gets "10" for a postable account so later siblings can step by ten,
            // e.g. parent 12 gives 1210, then 1220.
            var first = parentCode + (isPostable ? "10" : "1");
            return taken.Contains(first)
                ? throw new DomainException($"لا كود حرّ تحت الحساب {parentCode}؛ أضف مجموعة فرعية تحته.")
                : first;
        }

        // المنزلة الغالبة بين الإخوة (الأكثر عدداً، ثم الأطول عند التساوي).
        var length = siblings.GroupBy(s => s.Length).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
        var existing = siblings.Where(s => s.Length == length).Select(long.Parse).ToList();
        // الخطوة عشرة إن كانت المنزلة رقمين فأكثر وكل الأرقام من مضاعفات العشرة، وإلا واحد.
        int step;
        // A single-digit width, or any sibling not a multiple of ten, forces step 1: siblings 10,
        // 20, 25 give 26.
        if (length < 2 || !existing.All(v => v % 10 == 0))
            step = 1;
        else
            step = 10;
        var n = existing.Max() + step;
        // أصفار بادئة حتى المنزلة؛ يُتخطّى كل كود محجوز.
        while (true)
        {
            // Leading zeros keep the sibling width, e.g. suffix 5 at width 2 becomes "05".
            var candidate = n.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(length, '0');
            // Overflow past the width is refused, so suffix 90 with step 10 at width 2 throws
            // rather than producing 100.
            if (candidate.Length > length)
                throw new DomainException($"لا كود حرّ تحت الحساب {parentCode}؛ أضف مجموعة فرعية تحته.");
            if (!taken.Contains(parentCode + candidate)) return parentCode + candidate;
            n += step;
        }
    }

    /// <summary>هل النص أرقام لاتينية فقط (وغير فارغ)؟</summary>
    /// <remarks><c>IsAsciiDigit</c> لا <c>IsDigit</c>: فالأخيرة تعدّ الأرقام العربية الهندية (<c>"١١١"</c>) أرقاماً.</remarks>
    internal static bool IsDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);
}
