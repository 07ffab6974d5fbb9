namespace PublishingERP.Application;

using PublishingERP.Domain;

/// <summary>One cash-flow grouping: money in and money out.</summary>
public sealed record CashFlowLine(string Key, decimal In, decimal Out)
{
    /// <summary>
    /// A positive Net means more came in than went out.
    /// </summary>
    public decimal Net => In - Out;
}
