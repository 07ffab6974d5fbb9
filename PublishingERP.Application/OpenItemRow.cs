namespace PublishingERP.Application;

/// <summary>
/// سطر في كشف القيود المفتوحة «كما في» تاريخ معيّن: الطرف ورقم الوثيقة وتاريخها،
/// وتاريخ الاستحقاق إن وُجد، مع المبلغ الأصلي للقيد والمبلغ الباقي منه.</summary>
public sealed record OpenItemRow(string PartyCode, DateOnly Date, string DocumentNumber, DateOnly Due, bool HasDueDate, decimal Original, decimal Open);
