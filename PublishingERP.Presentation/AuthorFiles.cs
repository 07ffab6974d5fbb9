/*
 * Two report view models over the kernel's data. The first lists posted PAY vouchers that debit
 * the account mapped to Liability.Royalty within the optional From/To period. The second lists
 * every author contract in the catalog. In each, BuildColumns sets the column order and Build
 * returns rows plus a localized summary. Each row is an object array with one cell per column, in
 * that order.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Author advances: the advance vouchers (<c>PAY</c> posted to the Royalty account).</summary>
public sealed class AuthorAdvancesViewModel : ReportViewModel
{
    public AuthorAdvancesViewModel(ErpSession s) : base(s, "AuthorAdvances") => Start();

    /// <summary>
    /// Build uses From and To to filter voucher dates; a null bound leaves that side of the period
    /// open.
    /// </summary>
    public override bool HasPeriod => true;

    /// <summary>
    /// Row arrays built in Build must keep this column order, because cells are matched to columns
    /// by position.
    /// </summary>
    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Date", ReportCell.Date, 100, 1.2f),
        Col("Col.Document", ReportCell.Code, 150, 1.8f),
        Col("Rep.Col.Author", ReportCell.Text, 220, 2.4f),
        Col("Rep.Col.PaidFrom", ReportCell.Text, 180, 2f),
        Col("Col.Amount", ReportCell.Money, 140, 1.4f),
        Col("Col.Description", ReportCell.Text, 0, 3f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Without this mapping there is no account to match debit lines against, so the build
        // stops with a DomainException carrying localized text.
        if (!S.Kernel.Mapping.IsMapped("Liability.Royalty"))
        {
            throw new DomainException(Texts.Get("Pub.Advance.NoAccount"));
        }

        var account = S.Kernel.Mapping.Resolve("Liability.Royalty");

        // Keeps posted PAY vouchers that have both a journal entry and a partner, with inclusive
        // period bounds. Amount is the sum of the entry's debit lines on the royalty account, with
        // codes compared ignoring case. For example, debits of 500 and 200 on that account give
        // 700. Vouchers with no such debit sum to 0 and are dropped.
        var advances = S.Kernel.Documents.All
            .Where(d => d.Status == DocumentStatus.Posted && d.Type.Code == "PAY"
                        && d.JournalEntryNumber is not null && d.PartnerId is not null
                        && (From is not { } f || d.Date >= f) && (To is not { } t || d.Date <= t))
            .Select(d => (d, JournalEntry: S.Kernel.Ledger.Get(d.JournalEntryNumber!.Value)))
            .Select(p => (p.d, p.JournalEntry,
                          Amount: p.JournalEntry.Lines.Where(l => l.Side == Side.Debit
                                  && string.Equals(l.AccountCode, account, StringComparison.OrdinalIgnoreCase))
                                     .Sum(l => l.Amount.Amount)))
            .Where(p => p.Amount > 0)
            .OrderBy(p => p.d.Date).ThenBy(p => p.d.Number, StringComparer.Ordinal)
            .ToList();

        var rows = advances.Select(p =>
        {
            // Cells 3 to 5 start as null placeholders so the array already has all six columns
            // before they are filled.
            var row = new object?[] { p.d.Date, p.d.Number, PartyName(p.d.PartnerId), null, null, null };
            // The paid-from column names the account on the entry's first credit line, or is empty
            // if there is no credit line.
            row[3] = p.JournalEntry.Lines.FirstOrDefault(l => l.Side == Side.Credit) is { } c ? AccountName(c.AccountCode) : "";
            row[4] = p.Amount;
            row[5] = DataText.Of(p.JournalEntry.Description);
            return row;
        }).ToList();

        return (rows, Texts.Format("Rep.Sum.AuthorAdvances", advances.Count, Money(advances.Sum(p => p.Amount))));
    }
}

/// <summary>Author contracts run.</summary>
public sealed class ContractRegisterViewModel : ReportViewModel
{
    public ContractRegisterViewModel(ErpSession s) : base(s, "ContractDates") => Start();

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 110, 1.2f),
        Col("Rep.Col.Author", ReportCell.Text, 220, 2.4f),
        Col("Rep.Col.Book", ReportCell.Text, 0, 2.8f),
        Col("Card.Contract.KindCol", ReportCell.Text, 150, 1.6f),
        Col("Rep.Col.Rate", ReportCell.Percent, 90, .9f),
        Col("Rep.Col.LumpSum", ReportCell.Money, 130, 1.3f),
        Col("Rep.Col.SignedOn", ReportCell.Date, 110, 1.2f),
        Col("Rep.Col.Status", ReportCell.Text, 90, 1f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Sorting by author code, then contract id, with ordinal comparison gives a stable order
        // that groups each author's contracts together.
        var contracts = S.Kernel.Catalog.Contracts
            .OrderBy(c => c.AuthorPartyCode, StringComparer.Ordinal).ThenBy(c => c.Id, StringComparer.Ordinal).ToList();

        // A null BookId shows the all-books text, and an id with no matching book falls back to
        // the raw id. The rate is shown only for Percentage contracts and is scaled by 100, so 0.1
        // becomes 10. The lump sum is shown only for LumpSum contracts.
        var rows = contracts.Select(c => new object?[]
        {
            c.Id,
            PartyName(c.AuthorPartyCode),
            c.BookId is null ? Texts.Get("Card.Contract.AllBooks") : S.Kernel.Catalog.FindBook(c.BookId) is { } b ? Names.Of(b) : c.BookId,
            Texts.Get("Card.Contract.Kind." + c.Kind),
            c.Kind == AuthorContractKind.Percentage ? c.RoyaltyRate * 100m : null,
            c.Kind == AuthorContractKind.LumpSum ? c.LumpSum : null,
            c.SignedOn,
            Texts.Get(c.IsActive ? "Rep.Status.Active" : "Rep.Status.Stopped"),
        }).ToList();

        // The summary gives the total contract count, the active count and the count with no
        // SignedOn date.
        return (rows, Texts.Format("Rep.Sum.Contracts", contracts.Count,
                                   contracts.Count(c => c.IsActive), contracts.Count(c => c.SignedOn is null)));
    }
}
