namespace PublishingERP.Application;

/// <summary>
/// The outcome of arranging the model's accounts: where everything ended up, for a
/// person to read.
/// </summary>
/// <param name="Root">Code of the earnings-statement group.</param>
/// <param name="CostGroup">Code of the cost-of-sales group under it.</param>
/// <param name="OperatingGroup">Code of the operating-expense group under it.</param>
/// <param name="AdminRoot">Code of the administrative-spending group.</param>
/// <param name="ToCost">One line per account re-parented under cost of sales.</param>
/// <param name="ToOperating">The same, for operating expenses.</param>
/// <param name="ToAdmin">Accounts that moved under administrative spending.</param>
public sealed record ChartArrangementPlan(
    string Root,
    string CostGroup,
    string OperatingGroup,
    string AdminRoot,
    IReadOnlyList<string> ToCost,
    IReadOnlyList<string> ToOperating,
    IReadOnlyList<string> ToAdmin)
{
    /// <summary>How many accounts were re-parented in all.</summary>
    public int Moved => ToCost.Count + ToOperating.Count + ToAdmin.Count;
}
