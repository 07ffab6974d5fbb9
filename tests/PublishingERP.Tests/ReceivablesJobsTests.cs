/*
 * Checks the receivables and payables screens against two credit sales made on top of the demo
 * data. Owed posts the two sales and returns the office along with both invoices. Each test opens
 * view models by their command name and reads their formatted rows. For the idle-customers and
 * expected-cash screens, each test also types a day count, runs Refresh, and checks the error text
 * and how the rows change.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>What the customers owe and what is owed to the suppliers: aging, balances, idle customers and the cash to expect.</summary>
public sealed class ReceivablesJobsTests
{
    private const string Book = DemoData.BookItem, Main = "WH-MAIN";

    /// <summary>The demo year, with two credit sales to the bookshop: one long overdue, one due next week.</summary>
    private static (Office Office, Document Old, Document Recent) Owed()
    {
        var office = new Office();
        DemoData.Populate(office.Session);
        var s = office.Session;
        // Posts one credit sale through SessionCommands and keeps only the invoice. The due date
        // is counted from the sale date, so D01's sale, dated 120 days back and due 15 days later,
        // is 105 days overdue today.
        Document Sell(string customer, int daysAgo, int dueIn, int copies) => SessionCommands.Do(s, s.Sales.Sell, new SalesInvoice(
            s.Today.AddDays(-daysAgo), SalePayment.Credit, customer, Main,
            [new SalesLine(Book, copies, 150m, 0m, TaxCategory.Standard), new SalesLine(Book, 1, 100m, 0m, TaxCategory.Standard)],
            DueDate: s.Today.AddDays(-daysAgo + dueIn))).invoice;
        return (office, Sell("D01", 120, 15, 2), Sell("CUS-001", 0, 7, 3));
    }

    [Fact]
    public void Aging_and_the_customer_and_supplier_balances_show_what_each_party_owes()
    {
        var (office, old, recent) = Owed();
        using var _ = office;
        var s = office.Session;
        var money = (decimal v) => Display.Money(v, s.Currency.Decimals);
        var shop = Names.Party(s, "CUS-001");

        var aging = office.Open<AgingViewModel>("Aging");
        var row = aging.Rows.Single(r => r.Party == shop);
        // The shop's sale is not yet due, so its whole total sits in the current column and the
        // row total equals it.
        Assert.Equal((money(recent.Total), money(recent.Total)), (row.Current, row.Total));
        Assert.Equal(money(old.Total), aging.Rows.Single(r => r.Party == Names.Party(s, "D01")).Days90);
        // Switching to payables lists suppliers instead of customers, so the shop drops out and
        // the press supplier appears.
        aging.IsPayable = true;
        Assert.Contains(aging.Rows, r => r.Party == Names.Party(s, "SUP-PRESS"));
        Assert.DoesNotContain(aging.Rows, r => r.Party == shop);

        var balances = s.Queries.PartyBalances(s.Currency.Code);
        var customers = office.Open<CustomerBalancesViewModel>("CustomerBalances");
        Assert.Equal(money(balances["CUS-001"]), customers.Rows.Single(r => r[0] == "CUS-001")[3]);
        Assert.DoesNotContain(customers.Rows, r => r[0] == "SUP-PRESS");
        var suppliers = office.Open<SupplierBalancesViewModel>("SupplierBalances");
        // Supplier balances come out of PartyBalances with the opposite sign, so the screen is
        // compared with the negated figure.
        Assert.Equal(money(-balances["SUP-PRESS"]), suppliers.Rows.Single(r => r[0] == "SUP-PRESS")[4]);
        Assert.Equal(money(-balances["SUP-EDIT"]), suppliers.Rows.Single(r => r[0] == "SUP-EDIT")[4]);
        Assert.DoesNotContain(suppliers.Rows, r => r[0] == "CUS-001");
    }

    [Fact]
    public void Idle_customers_and_the_expected_cash_read_the_days_the_user_types()
    {
        var (office, old, recent) = Owed();
        using var _ = office;
        var s = office.Session;

        var idle = office.Open<IdleCustomersViewModel>("IdleCustomers");
        var row = Assert.Single(idle.Rows);
        // Only D01 is listed, showing 120 days; the shop's sale is dated today.
        Assert.Equal(("D01", "120"), (row[0], row[4]));
        // Zero is below the minimum of 1 named in the error, so Refresh reports it instead of
        // listing.
        idle.NumberText = "0";
        idle.Refresh.Execute(null);
        Assert.Equal(Texts.Format("Rep.BadNumber", idle.NumberLabel!, 1), idle.Error);
        // 121 is one more than D01's 120 days, so no customer qualifies and the list empties.
        idle.NumberText = "121";
        idle.Refresh.Execute(null);
        Assert.Null(idle.Error);
        Assert.Empty(idle.Rows);

        var cash = office.Open<ExpectedCashViewModel>("ExpectedCash");
        var mine = cash.Rows.Where(r => r[3] == old.Number || r[3] == recent.Number).ToList();
        Assert.Equal(2, mine.Count);
        Assert.Equal(Display.Money(recent.Total, s.Currency.Decimals), mine.Single(r => r[3] == recent.Number)[5]);
        Assert.Equal(Texts.Format("Rep.Due.In", 7), mine.Single(r => r[3] == recent.Number)[1]);
        Assert.Equal(Texts.Format("Rep.Due.Late", 105), mine.Single(r => r[3] == old.Number)[1]);
        Assert.Contains(cash.Rows, r => r[2] == Names.Party(s, "SUP-PRESS") && r[5] == "" && r[6] != "");
        // With a three-day horizon the sale due in seven days drops out, while the overdue sale
        // stays listed.
        cash.NumberText = "3";
        cash.Refresh.Execute(null);
        Assert.DoesNotContain(cash.Rows, r => r[3] == recent.Number);
        Assert.Contains(cash.Rows, r => r[3] == old.Number);
    }
}
