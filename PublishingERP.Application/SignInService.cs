using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// دخول الناس بمعرّفاتهم وكلماتهم — حارس الدخول.
/// لا يصل أحد إلى البيانات دون هذا الباب.
/// </summary>
public sealed class SignInService
{
    /// <summary>رسالة واحدة للحالتين: لا نكشف أكان الاسم والكلمة خطأ معًا أم الاسم الصحيح فحسب.</summary>
    public const string Rejected = "المعرّف أو كلمة المرور غير صحيحة.";

    private readonly IUserDirectory _users;
    private readonly AuditContext _audit;

    public SignInService(IUserDirectory users, AuditContext audit)
    {
        _users = users;
        _audit = audit;
    }

    public UserAccount SignIn(string userId, string password)
    {
        // Trimming and lowercasing first means " Admin " finds the same account as "admin".
        var account = _users.Find((userId ?? "").Trim().ToLowerInvariant());
        // Missing, inactive and wrong-password accounts all get the same message, so the response
        // never shows which check failed.
        if (account is null || !account.IsActive
            || !PasswordHasher.Verify(password ?? "", account.PasswordHash))
            throw new DomainException(Rejected);
        // تُسجَّل الهوية بعد نجاح التوثيق لا قبله
        _audit.SignIn(account.UserId);
        return account;
    }

    /// <summary>تسجيل الخروج.</summary>
    public void SignOut() => _audit.SignOut();
}
