namespace PublishingERP.Domain;

/// <summary>An author's publishing contract, either for one book or general (no book).</summary>
/// <param name="Id">Contract id.</param>
/// <param name="AuthorPartyCode">The author's party code.</param>
/// <param name="BookId">Book the contract covers, or null for a general contract.</param>
/// <param name="RoyaltyRate">Royalty rate.</param>
/// <param name="LumpSum">Lump sum agreed.</param>
/// <param name="SignedOn">Signing date, if known.</param>
/// <param name="Notes">Free-text notes.</param>
/// <param name="IsActive">Whether the contract is in force.</param>
/// <param name="Kind">How the royalty is computed.</param>
public sealed record AuthorContract(
    string Id,
    string AuthorPartyCode,
    string? BookId,
    decimal RoyaltyRate,
    decimal LumpSum = 0m,
    DateOnly? SignedOn = null,
    string? Notes = null,
    bool IsActive = true,
    AuthorContractKind Kind = AuthorContractKind.Percentage);
