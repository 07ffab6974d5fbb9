namespace PublishingERP.Domain;

/// <summary>وجه من أوجه استعمال الحساب، وعدد مرّاته.</summary>
public sealed record AccountUse(AccountUseKind Kind, int Count);
