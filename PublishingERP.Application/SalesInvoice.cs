using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// فاتورة بيع: التاريخ وطريقة الدفع والعميل والمستودع والبنود، ومعها
/// اختيارياً عرض السعر المرتبط وحساب الخزينة (<see cref="TreasuryAccount"/>)
/// وتاريخ الاستحقاق.
/// </summary>
public sealed record SalesInvoice(
    DateOnly Date, SalePayment Payment, string CustomerCode, string WarehouseId,
    IReadOnlyList<SalesLine> Lines, string? QuotationId = null,
    string? TreasuryAccount = null, DateOnly? DueDate = null);
