namespace PublishingERP.Application;

/// <summary>طريقة دفع فاتورة البيع: نقداً إلى الخزينة، أو آجلاً على حساب العميل.</summary>
public enum SalePayment
{
    Cash,
    Credit,
}
