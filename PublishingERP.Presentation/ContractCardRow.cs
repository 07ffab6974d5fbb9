namespace PublishingERP.Presentation;

/// <summary>One contract as the Settings → Contracts card sees it.</summary>
public sealed record ContractCardRow(string Code, string Author, string Book, string Kind, string Terms, string Status);
