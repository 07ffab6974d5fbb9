namespace PublishingERP.Presentation;

/// <summary>One card row in the party balances screen.</summary>
/// <param name="Code">Party code.</param>
/// <param name="Name">Party name.</param>
/// <param name="RolesText">Customer/Supplier/Both.</param>
/// <param name="Balance">The closing balance, rendered with its Dr/Cr side.</param>
public sealed record PartyBalanceRow(string Code, string Name, string RolesText, string Balance);
