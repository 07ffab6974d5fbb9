namespace PublishingERP.Application;

/// <summary>One line of an inventory write-off.</summary>
public sealed record WriteOffRequestLine(string ItemId, decimal Quantity);
