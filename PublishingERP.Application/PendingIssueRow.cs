using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// مهمة صرف لم تُسلَّم: المستند ومخزنه وحاله، وإذن الصرف إن جُهّز، وعدد أصنافه ونسخه.
/// </summary>
public sealed record PendingIssueRow(Document Source, string LocationId, IssueState State, Document? Issue, int Items, decimal Copies);
