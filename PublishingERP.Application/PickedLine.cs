namespace PublishingERP.Application;

/// <summary>صنف وكميته: المطلوب صرفه للمستند، أو ما أخرجه الموظف من الرفوف.</summary>
public sealed record PickedLine(string ItemId, decimal Quantity);
