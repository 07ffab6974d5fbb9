using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>بيانات إقفال وردية نقطة البيع: الوردية وإيصالاتها والتاريخ والنقد المعدود في الدرج ووقت الإقفال.</summary>
public sealed record PosShiftClosing(PosShift Shift, IReadOnlyList<PosReceipt> Receipts, DateOnly Date, decimal CountedCash, DateTime ClosedAtUtc);

/// <summary>مرتجع نقطة بيع متأخر: رقمه والجهاز والإيصال الأصلي ووقته وبنوده وهل رُدّ إلى البطاقة والكاشير والتاريخ.</summary>
public sealed record PosLateReturn(string Number, string DeviceId, string ReturnOf, DateTime AtUtc, IReadOnlyList<SalesReturnLine> Lines, bool ToCard, string Cashier, DateOnly Date);
