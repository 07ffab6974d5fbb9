namespace PublishingERP.Application;

/// <summary>
/// سطر فاتورة مبيعات كما يُدخَل: الصنف والكمية وسعر الوحدة، مع خصم اختياري
/// وفئة ضريبية افتراضية.</summary>
public sealed record SalesLine(string ItemId, decimal Quantity, decimal UnitPrice, decimal Discount = 0m, Domain.TaxCategory Tax = Domain.TaxCategory.Standard);
