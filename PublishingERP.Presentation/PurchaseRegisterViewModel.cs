/*
 * Builds a read-only purchase register once, in the constructor, from the session's posted
 * purchase invoices and returns, formatting every value for display with the currency's decimals.
 * The summary counts invoices and returns separately and nets returns against invoices.
 * PrintSelected prints the document behind the chosen row, or sets an error when no row is chosen.
 */
namespace PublishingERP.Presentation;

using PublishingERP.Application;

/// <summary>
/// The purchase register: every supplier invoice and return posted, with the
/// supplier and the net, tax and total.
/// </summary>
public sealed class PurchaseRegisterViewModel : PageViewModel
{
    public PurchaseRegisterViewModel(ErpSession s)
    {
        var d = s.Currency.Decimals;
        var ledger = s.Kernel.Ledger;
        var invoices = s.Purchases.Invoices(ledger);
        Rows = invoices.Select(r => new PurchaseRegisterRow(
            r.DocumentId,
            r.Number,
            Display.Date(r.Date),
            Texts.Get(r.IsReturn ? "Purchase.Kind.Return" : "Purchase.Kind.Invoice"),
            Texts.Get("Purchase.Payment." + r.Payment),
            r.SupplierCode is null ? Texts.Get("Purchase.NoSupplier") : VoucherText.PartyName(s, r.SupplierCode),
            Display.Money(r.Net, d),
            Display.Money(r.Tax, d),
            Display.Money(r.Total, d),
            r.EntryNumber)).ToList();
        // Returns subtract from the net figure: invoices with net 100 and 40 plus a return with
        // net 30 give 110.
        Summary = Texts.Format(
            "Purchase.RegisterSummary",
            invoices.Count(r => !r.IsReturn),
            invoices.Count(r => r.IsReturn),
            VoucherText.Total(invoices.Sum(r => r.IsReturn ? -r.Net : r.Net), d));
        PrintSelected = new RelayCommand(() =>
        {
            // Selected is bound from the grid and stays null until a row is clicked.
            if (Selected is null)
            {
                Error = Texts.Get("Print.ChooseRow");
                return;
            }

            this.PrintDocument(s, () => PrintBuilder.Purchase(s, Selected.DocumentId));
        });
    }

    public IReadOnlyList<PurchaseRegisterRow> Rows { get; }

    public string Summary { get; }

    public PurchaseRegisterRow? Selected { get; set; }

    public RelayCommand PrintSelected { get; }
}
