/*
 * Builds a fixed register of receipt, payment and journal vouchers that have a journal entry, with
 * the newest entry number first. Each row takes its amount, number and status from the linked
 * ledger entry. The commands either print the selected voucher by document id or pass its entry
 * number to OpenEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One voucher in the register.</summary>
public sealed record VoucherRegisterRow(string DocumentId, string Type, string Number, string Date,
    string Party, string Amount, long Entry, string PostedBy, string Status = "");

/// <summary>
/// Voucher register — every voucher, by number, with its status. Select one to
/// print it, or open it to edit.
/// </summary>
public sealed class VoucherRegisterViewModel : PageViewModel
{
    public VoucherRegisterViewModel(ErpSession s)
    {
        int d = s.Currency.Decimals;
        string[] types = { "RCV", "PAY", "JV" };

        // Rows are built once, with no refresh. Documents without an entry number are dropped, so
        // the null-forgiving Value below is safe. Status is "cancelled" for a cancelled entry,
        // otherwise "edited" with the revision count when Revision is above zero, otherwise blank.
        Rows = s.Kernel.Documents.All
            .Where(x => types.Contains(x.Type.Code) && x.JournalEntryNumber is not null)
            .OrderByDescending(x => x.JournalEntryNumber)
            .Select(x => (Document: x, Entry: s.Kernel.Ledger.Get(x.JournalEntryNumber!.Value)))
            .Select(x => new VoucherRegisterRow(x.Document.Id,
                Texts.Get("Voucher.Type." + x.Document.Type.Code), x.Document.Number ?? "",
                Display.Date(x.Document.Date), VoucherText.PartyName(s, x.Document.PartnerId),
                Display.Money(x.Entry.TotalDebit, d), x.Entry.Number,
                x.Document.Posted?.UserId ?? "",
                x.Entry.IsCancelled ? Texts.Get("Journal.Cancelled")
                : x.Entry.Revision > 0 ? Texts.Format("Journal.Edited", x.Entry.Revision) : ""))
            .ToList();

        PrintSelected = new RelayCommand(() =>
        {
            if (Selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            // Printing without a selection sets Error instead of printing.
            PrintDocument(s, () => PrintBuilder.Voucher(s, Selected.DocumentId), false);
        });
        OpenSelected = new RelayCommand(() =>
        {
            // Opening with no selection, or with no OpenEntry handler attached, does nothing and
            // reports no error.
            if (Selected is { } row)
                OpenEntry?.Invoke(row.Entry);
        });
    }

    public IReadOnlyList<VoucherRegisterRow> Rows { get; }
    public VoucherRegisterRow? Selected { get; set; }
    public RelayCommand PrintSelected { get; }
    public RelayCommand OpenSelected { get; }
    public Action<long>? OpenEntry { get; set; }
}
