namespace PublishingERP.Application;

/// <summary>سطر في معاينة الاستيراد: رقمه ورمزه واسمه وتفاصيله والمشكلة إن وُجدت.</summary>
public sealed record ImportPreviewRow(int Number, string? Code, string? Name, string? Details, string? Problem)
{
    /// <summary>صحيح إذا لم تكن في السطر مشكلة.</summary>
    public bool IsValid => Problem is null;
}
