namespace PublishingERP.Domain;

/// <summary>
/// حارس العمليات: يتحقق من امتياز المستخدم قبل تنفيذ العملية.
/// </summary>
public interface IOperationGuard
{
    /// <summary>يرفض العملية (DomainException) إن لم يملك المستخدم امتيازها.</summary>
    void Authorize(string operation);

    /// <summary>تحقق من العملية في موقع بعينه؛ الافتراضي لا يفعل شيئًا.</summary>
    void AuthorizeLocation(string operation, string locationId) { }
}

/// <summary>
/// سياق العملية الحالية: من فعلها، وحارسها، ومصدر وقتها.
/// </summary>
public sealed class AuditContext
{
    private readonly IClock _clock;

    /// <summary>المعرّف الذي يُسجَّل حين لا يكون المستخدم معروفًا.</summary>
    public const string UnknownUser = "(غير معروف)";

    public AuditContext(IClock clock) => _clock = clock;

    /// <summary>
    /// Null until SignIn and again after SignOut.
    /// </summary>
    public string? CurrentUserId { get; private set; }

    /// <summary>
    /// حارس العمليات؛ قد لا يكون مضبوطًا.
    /// </summary>
    public IOperationGuard? Guard { get; set; }

    /// <summary>
    /// تسجيل الدخول المحلي: يربط العمليات اللاحقة بمعرّف المستخدم.
    /// </summary>
    public void SignIn(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
            throw new DomainException("معرّف المستخدم لا يكون فارغًا.");
        CurrentUserId = userId;
    }

    public void SignOut()
    {
        CurrentUserId = null;
        // Signing out also drops the guard, so the next user needs a fresh one.
        Guard = null;
    }

    public AuditStamp Stamp()
    {
        // Regular operations cannot be stamped without a signed-in user.
        if (string.IsNullOrWhiteSpace(CurrentUserId))
            throw new DomainException("لا عملية بلا مستخدم معروف؛ سجّل الدخول أولًا.");
        return new AuditStamp(CurrentUserId, UtcNow());
    }

    /// <summary>طابع العملية المرفوضة: لا يرمي أبدًا؛ يستعمل <see cref="UnknownUser"/> عند غياب المستخدم ويحوّل الوقت إلى التوقيت العالمي.</summary>
    internal AuditStamp StampForRejection()
    {
        // Rejections must always be logged, so a non-UTC clock is converted here instead of
        // rejected.
        var now = _clock.UtcNow;
        if (now.Kind != DateTimeKind.Utc) now = now.ToUniversalTime();
        // A blank user becomes UnknownUser instead of throwing.
        return new AuditStamp(string.IsNullOrWhiteSpace(CurrentUserId) ? UnknownUser : CurrentUserId!, now);
    }

    /// <summary>الوقت من الساعة، ويُرفض إن لم يكن بالتوقيت العالمي.</summary>
    private DateTime UtcNow()
    {
        var now = _clock.UtcNow;
        // A Local or Unspecified time is refused instead of converted, so stored stamps are UTC
        // only.
        if (now.Kind != DateTimeKind.Utc)
            throw new DomainException(
                $"الساعة أعادت وقتًا بغير التوقيت العالمي ({now.Kind})؛ الطوابع الزمنية تُخزَّن UTC وحده.");
        return now;
    }
}
