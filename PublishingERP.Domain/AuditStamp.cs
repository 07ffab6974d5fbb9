namespace PublishingERP.Domain;

/// <summary>الطابع الذي تحمله كل عملية: من فعل ومتى بالتوقيت العالمي.</summary>
public sealed record AuditStamp(string UserId, DateTime AtUtc);
