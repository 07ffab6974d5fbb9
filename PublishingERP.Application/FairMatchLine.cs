using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// سطر مقابلة بند في تسوية معرض: الكميات المورَّدة والمباعة والمرتجعة وغيرها، والرصيد.
/// </summary>
/// <param name="ItemId">معرّف البند.</param>
/// <param name="Supplied">ما ورِّد للمعرض.</param>
/// <param name="Sold">ما بيع منه.</param>
/// <param name="Returned">ما رُدّ منه.</param>
/// <param name="Other">حركة أخرى ليست بيعًا ولا ردًّا.</param>
/// <param name="Balance">الرصيد.</param>
public sealed record FairMatchLine(
    string ItemId,
    decimal Supplied,
    decimal Sold,
    decimal Returned,
    decimal Other,
    decimal Balance);
