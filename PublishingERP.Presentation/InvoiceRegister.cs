/*
 * Builds a read-only register of sales invoices from the session's ledger. The constructor reads
 * the invoices once, turns each into a row of display strings, and sums net, tax and total into
 * one summary line. A print command prints the invoice of the chosen row, or sets an error when no
 * row is chosen.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// صف في سجل الفواتير.
/// </summary>
public sealed record InvoiceRegisterRow(string DocumentId,string Number,string Date,string Payment,string Customer,
    string Net,string Tax,string Total,long Entry,
    string IssueState = "");

/// <summary>
/// سجل فواتير البيع — الفواتير المُقيَّدة، كلها أو حصة.
/// </summary>
public sealed class InvoiceRegisterViewModel : PageViewModel
{
    public InvoiceRegisterViewModel(ErpSession s){
    // Selected is read when the command runs, not at construction, so whichever row is chosen at
    // that moment is printed.
    PrintSelected=new RelayCommand(()=>{if(Selected is null){Error=Texts.Get("Print.ChooseRow");return;}
        this.PrintDocument(s,()=>PrintBuilder.Invoice(s,Selected.DocumentId));});

        var d=s.Currency.Decimals; var invoices=s.Sales.Invoices(s.Kernel.Ledger);

        // A row with no customer code shows the cash-customer label instead of a party name.
        Rows=[.. invoices.Select(r=>new InvoiceRegisterRow(r.DocumentId,r.Number,Display.Date(r.Date),Texts.Get("Sale.Payment."+r.Payment),
            r.CustomerCode is null ? Texts.Get("Sale.CashCustomer") : VoucherText.PartyName(s,r.CustomerCode),
            Display.Money(r.Net,d),Display.Money(r.Tax,d),Display.Money(r.Total,d),r.EntryNumber,IssueText.StateOf(s,r.DocumentId)))];

        // Sums use the raw decimal amounts rather than the formatted row strings, so rounding in
        // the display does not change the totals.
        Summary=Texts.Format("Sale.RegisterSummary", invoices.Count,
            VoucherText.Total(invoices.Sum(r=>r.Net),d), VoucherText.Total(invoices.Sum(r=>r.Tax),d), VoucherText.Total(invoices.Sum(r=>r.Total),d));
    }

    public IReadOnlyList<InvoiceRegisterRow> Rows{get;}

    public string Summary {get;}

    public InvoiceRegisterRow? Selected{get;set;}
    public RelayCommand PrintSelected {get;}
}
