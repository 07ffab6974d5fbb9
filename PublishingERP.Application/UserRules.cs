using System.Text.RegularExpressions;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>شروط المستخدم وكلمة المرور: لا قاعدة مكررة بين شاشتي الإنشاء والتغيير.</summary>
public static class UserRules
{
    public const int MinPasswordLength = 8;

    /// <summary>
    /// The ID is 3 to 32 characters in total: one leading lowercase Latin letter, then 2 to 31
    /// more. Uppercase is never accepted here.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z][a-z0-9._]{2,31}$", RegexOptions.Compiled);

    /// <summary>صحة البيانات الشكلية قبل الاتصال بالقاعدة.</summary>
    public static void Validate(string userId, string displayName, string password)
    {
        // A null ID is matched as empty text, so it fails here instead of throwing from the regex
        // call.
        if (!IdPattern.IsMatch(userId ?? ""))
            throw new DomainException(
                "معرّف المستخدم من 3 إلى 32 حرفًا: يبدأ بحرف لاتيني صغير، ويليه حروف أو أرقام أو نقطة أو شرطة سفلية.");
        if (string.IsNullOrWhiteSpace(displayName))
            throw new DomainException("الاسم الظاهر للمستخدم مطلوب.");
        // Null counts as length zero. Length is in UTF-16 code units, so a surrogate pair counts
        // as two.
        if ((password ?? "").Length < MinPasswordLength)
            throw new DomainException($"كلمة المرور {MinPasswordLength} أحرف على الأقل.");
        NameIsNotPassword(displayName, password);
    }

    /// <summary>
    /// منع تطابق الاسم الظاهر وكلمة المرور تمامًا: الاسم يظهر على الشاشات
    /// وفي المطبوعات، فتطابقه مع كلمة المرور يجعلها مطبوعةً على الورق. يقارن بعد
    /// تقليم الأطراف دون حساسية لحالة الأحرف، فلا مجال للالتفاف في الحالة أو المسافات.
    /// </summary>
    public static void NameIsNotPassword(string displayName, string password)
    {
        if (string.IsNullOrEmpty(password))
            return; // يحكم الطول الأدنى لا هذا التحقق
        // Trimmed, case-insensitive equality only: "Sara " and "SARA" match, but a name that
        // merely contains the password passes.
        if (string.Equals(
                (displayName ?? "").Trim(), password.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new DomainException(
                "الاسم الظاهر لا يكون كلمة المرور نفسها؛ الاسم يظهر على الشاشات وفي المطبوعات.");
    }
}
