namespace PublishingERP.Application;

/// <summary>حال المستند في المخزن: ينتظر التجهيز، أو جُهّز إذن صرفه، أو سُلِّم.</summary>
public enum IssueState
{
    Pending,
    Prepared,
    Delivered,
}
