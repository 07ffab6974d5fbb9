namespace PublishingERP.Application;

/// <summary>One expense/cost invoice for the list (<b>totals only</b> —
/// the lines are a popup drill-down) and for edit↔repost round-tripping.
/// <see cref="Net"/> + <see cref="Tax"/> = <see cref="Total"/>.</summary>
/// <param name="DocumentId">The original document's record id — the key the edit repost reuses so the document appends a new version (null for a pre-key document).</param>
/// <param name="IsCash"><b>True when the expense was paid in cash and no supplier entry exists</b>; false for an ordinary purchase-invoice.</param>
public sealed record ExpenseRow(string? DocumentId, string? Number, DateOnly Date, string? SupplierCode, bool IsCash, string Description, decimal Net, decimal Tax, decimal Total, long EntryNumber);
