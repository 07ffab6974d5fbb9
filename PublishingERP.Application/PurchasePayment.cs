namespace PublishingERP.Application;

/// <summary>طريقة دفع فاتورة الشراء: نقداً من الخزينة، أو آجلاً على حساب المورد.</summary>
public enum PurchasePayment
{
    Cash,
    Credit,
}
