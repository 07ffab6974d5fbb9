using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The sales and purchase documents, from their forms to their registers and reports.</summary>
public sealed class SalesJobsTests
{
    private const string Book = DemoData.BookItem, Main = "WH-MAIN";

    /// <summary>The demo book year, and a second item made on its card and bought into the main warehouse.</summary>
    private static (Office Office, string Item) Stocked()
    {
        var office = new Office();
        DemoData.Populate(office.Session);
        var card = office.Open<ItemCardViewModel>("ItemCard");
        (card.IsOther, card.Name, card.PriceText, card.Isbn) = (true, "دفتر ملاحظات", "40", "6221234567891");
        card.Save.Execute(null);
        Assert.Null(card.Error);
        var s = office.Session;
        SessionCommands.Do(s, s.Purchases.Buy, new PurchaseInvoice(s.Today, PurchasePayment.Credit, "SUP-PRESS", Main,
            [new PurchaseLine(card.Code, 60, 15)]));
        return (office, card.Code);
    }

    private static void Line(SalesInvoiceViewModel form, int n, string item, string quantity, string discount = "")
    {
        var line = n < form.Lines.Count ? form.Lines[n] : form.Add();
        (line.Item, line.QuantityText, line.DiscountText) = (form.Items.First(i => i.Value == item), quantity, discount);
    }

    [Fact]
    public void A_cash_and_a_credit_sales_invoice_post_their_entries_take_the_stock_and_show_in_the_register()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var (book, other) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));

        var cash = office.Open<SalesInvoiceViewModel>("SalesInvoice");
        var till = cash.Treasury!.Value!;
        var tillBefore = s.Kernel.Ledger.BalanceOf(till);
        Line(cash, 0, Book, "10000");
        Line(cash, 1, item, "3");
        cash.Save.Execute(null);
        Assert.Contains($"رصيد غير كافٍ للصنف {Book}", cash.Error);
        Assert.Null(cash.LastDocumentId);

        cash.Lines[0].QuantityText = "5";
        Assert.Equal("870.00", cash.NetTotal);
        cash.Save.Execute(null);
        Assert.Null(cash.Error);
        var paid = s.Kernel.Documents.Get(cash.LastDocumentId!);
        Assert.Equal(DocumentStatus.Posted, paid.Status);
        Assert.Equal(paid.Total, s.Kernel.Ledger.BalanceOf(till) - tillBefore);

        var credit = office.Open<SalesInvoiceViewModel>("SalesInvoice");
        credit.IsCredit = true;
        credit.Save.Execute(null);
        Assert.NotNull(credit.Error);
        credit.Customer = credit.Customers.First(c => c.Value == "CUS-001");
        Line(credit, 0, Book, "2", "30");
        Line(credit, 1, item, "4");
        credit.DueText = Display.Date(s.Today.AddDays(30));
        credit.Save.Execute(null);
        Assert.Null(credit.Error);
        var owed = s.Kernel.Documents.Get(credit.LastDocumentId!);
        Assert.Equal(430m, owed.Net);

        Assert.Equal(book - 7, s.Kernel.Inventory.QuantityAt(Book, Main));
        Assert.Equal(other - 7, s.Kernel.Inventory.QuantityAt(item, Main));
        var register = office.Open<InvoiceRegisterViewModel>("InvoiceRegister");
        var rows = register.Rows.Where(r => r.DocumentId == paid.Id || r.DocumentId == owed.Id).ToList();
        Assert.Equal([Texts.Get("Sale.Payment.Cash"), Texts.Get("Sale.Payment.Credit")],
            rows.OrderBy(r => r.DocumentId == owed.Id).Select(r => r.Payment));
        Assert.Equal(Display.Money(owed.Total, s.Currency.Decimals), rows.Single(r => r.DocumentId == owed.Id).Total);
    }
}
