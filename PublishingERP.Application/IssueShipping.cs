namespace PublishingERP.Application;

/// <summary>معطيات شحن إذن الصرف: عدد الطرود، وشركة الشحن، ورقم التتبع.</summary>
public sealed record IssueShipping(int Parcels, string? Carrier, string? Tracking);
