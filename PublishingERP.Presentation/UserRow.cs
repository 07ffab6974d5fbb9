namespace PublishingERP.Presentation;

/// <summary>One row of the accounts list.</summary>
/// <param name="Role">"Administrator", or the rights the account holds, listed.</param>
/// <param name="Status">Active or stopped.</param>
/// <param name="Warehouse">The one warehouse the account is bound to, all of them, or nothing.</param>
public sealed record UserRow(string UserId, string DisplayName, string Role, string Status, string Warehouse);
