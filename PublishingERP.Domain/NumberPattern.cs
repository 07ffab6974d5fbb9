using System.Globalization;
using System.Text;

namespace PublishingERP.Domain;

/// <summary>
/// نمط ترقيم المستند (م-ن): قالب نصي يوحّد أرقام النوع الواحد، وكل نمط مسلسله
/// المستقل — فتُعطى المشتريات والمبيعات والمرتجعات أرقامًا تختلف في نمطها وبادئتها.
///
/// <para>العلامات: <c>{P}</c> بادئة نوع المستند، <c>{B}</c> رمز الفرع، <c>{Y}</c> السنة
/// بأربعة أرقام و<c>{YY}</c> بثنائي، <c>{M}</c> الشهر، والمسلسل <c>{N…}</c> بعدد من
/// الأرقام المتواصلة. أي نص آخر يُنقل حرفيًّا: <c>{P}{Y}-{NNNNN}</c>.</para>
/// </summary>
/// <remarks>
/// سلامة الكائن تُتحقق وقت الإنشاء — فالقالب الفاسد لا يُقبَل.
/// </remarks>
public sealed record NumberPattern
{
    /// <summary>الحد الأقصى لطول النمط.</summary>
    public const int MaxLength = 40;

    /// <summary>النمط الافتراضي — يُطبَّق على كل نوع لم يُعرَّف له نمط.</summary>
    public static NumberPattern Default { get; } = new("{P}-{B}-{Y}-{NNNN}");

    /// <param name="template">قالب الترقيم، مثل <c>{P}-{B}-{Y}-{NNNN}</c>.</param>
    public NumberPattern(string template)
    {
        // A null template is treated as empty and surrounding whitespace is dropped, so " {N} " is
        // stored as "{N}".
        var value = (template ?? "").Trim();
        if (value.Length == 0)
            throw new DomainException("نمط الترقيم لا يكون فارغًا.");
        // The length limit is checked after trimming.
        if (value.Length > MaxLength)
            throw new DomainException($"نمط الترقيم أطول من {MaxLength} حرفًا.");

        var digits = 0;
        var hasYear = false;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // A '}' is only legal as the end of a token; the loop jumps past each closed token, so
            // any '}' reached here stands alone.
            if (ch == '}')
                throw new DomainException("قوس إغلاق بلا علامة في نمط الترقيم.");
            if (ch != '{')
                continue;

            // Tokens do not nest: "{P{N}" reads the token as "P{N" and fails as unknown.
            var end = value.IndexOf('}', i);
            if (end < 0)
                throw new DomainException("علامة لم تُغلق في نمط الترقيم.");
            var token = value.Substring(i + 1, end - i - 1);
            switch (token)
            {
                case "Y" or "YY":
                    hasYear = true;
                    break;
                case "P" or "B" or "M":
                    break;
                default:
                    // أصفار المسلسل المتواصلة فقط — وأي علامة أخرى عطبٌ في القالب.
                    if (token.Length == 0 || token.Any(c => c != 'N'))
                        throw new DomainException($"علامة غير معروفة في نمط الترقيم: {{{token}}}.");
                    // Only one sequence token is allowed, so the counter maps to a single place in
                    // the rendered number.
                    if (digits > 0)
                        throw new DomainException("المسلسل يرد مرة واحدة في نمط الترقيم.");
                    // The digit count is a minimum width: with {NNNN}, sequence 7 renders as
                    // "0007", while 12345 still renders in full.
                    digits = token.Length;
                    break;
            }
            // Skip to the closing brace; the loop's i++ then resumes after it.
            i = end;
        }

        // Without a sequence every number of a key would render the same, so the pattern is
        // rejected.
        if (digits == 0)
            throw new DomainException("نمط الترقيم بلا مسلسل؛ أضف {N} أو {NNNN}.");

        Template = value;
        SequenceDigits = digits;
        // {B} is found by plain text search, which is only sound because the loop above has
        // already rejected malformed braces.
        HasBranch = Has("{B}");
        HasYear = hasYear;
    }

    /// <summary>نص النمط كما بُني.</summary>
    public string Template { get; }

    /// <summary>عدد أرقام المسلسل.</summary>
    public int SequenceDigits { get; }

    /// <summary>يحوي النمط <c>{B}</c> — فهو مسلسل لكل فرع على حدة.</summary>
    public bool HasBranch { get; }

    /// <summary>يحوي النمط <c>{Y}</c> أو <c>{YY}</c> — فهو يُصفَّر في كل سنة.</summary>
    public bool HasYear { get; }

    private bool Has(string token) =>
        Template.Contains(token, StringComparison.Ordinal);

    /// <summary>
    /// Parts the pattern omits collapse to "" or 0, so one counter then spans all branches or all
    /// years; for example, "{P}-{NNNN}" gives every branch and year one shared sequence.
    /// </summary>
    public NumberingKey KeyFor(DocumentType type, string companyId, string branchId, int year) =>
        new(companyId, HasBranch ? branchId : "", type.Code, HasYear ? year : 0);

    /// <summary>يُركّب الرقم من النمط: علامة المستند و(حيث ورد) تاريخه وفرعه.</summary>
    public string Render(DocumentType type, string branchId, DateOnly date, int sequence)
    {
        var sb = new StringBuilder(Template.Length + SequenceDigits);
        for (var i = 0; i < Template.Length; i++)
        {
            if (Template[i] != '{')
            {
                sb.Append(Template[i]);
                continue;
            }
            // The constructor has already validated the template, so every '{' has a matching '}'
            // here.
            var end = Template.IndexOf('}', i);
            var token = Template.Substring(i + 1, end - i - 1);
            sb.Append(token switch
            {
                "P" => type.NumberPrefix,
                "B" => branchId,
                "Y" => date.Year.ToString("0000", CultureInfo.InvariantCulture),
                "YY" => (date.Year % 100).ToString("00", CultureInfo.InvariantCulture),
                "M" => date.Month.ToString("00", CultureInfo.InvariantCulture),
                _ => sequence.ToString(new string('0', token.Length), CultureInfo.InvariantCulture),
            });
            // Continue after the token's closing brace.
            i = end;
        }
        return sb.ToString();
    }
}
