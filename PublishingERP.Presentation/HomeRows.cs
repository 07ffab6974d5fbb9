using PublishingERP.Application;
namespace PublishingERP.Presentation;
/// <summary>An open invoice with its standing, one row of the collection picture.</summary>
public sealed record HomeInvoice(string DocumentId, string Number, DateOnly Date, DateOnly? Due,
    string CustomerCode, string Customer, decimal Total, decimal Open, InvoiceState State, int LateDays, bool IsCredit)
{
    /// <summary>
    /// The amount already received: an invoice of 1,000 with 250 open has 750 collected.
    /// </summary>
    public decimal Collected => Total - Open;
}
/// <summary>A book's standing in the printing order, for the picture the owner opens the day with.</summary>
public sealed record HomeBook(string ItemId, string Name, string Author, string Cover, decimal Quantity, decimal Share);
