using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>صفّ فاتورة بيع في شاشة الاستعلام: المستند والرقم والتاريخ والعميل وطريقة الدفع والمبالغ ورقم القيد.</summary>
public sealed record SalesInvoiceRow(
    string DocumentId, string Number, DateOnly Date, string CustomerCode,
    SalePayment Payment, decimal Net, decimal Tax, decimal Total, long EntryNumber);
