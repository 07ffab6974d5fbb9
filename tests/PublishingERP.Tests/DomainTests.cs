/*
 * Exercises the domain objects in memory, with no database. The constructor builds a two-account
 * chart and opens only March 2026. It also builds a PostingEngine and a UnitOfWork that share one
 * signed-in audit context, log, ledger, chart and calendar. xUnit makes a new instance for each
 * test, so every test starts with an empty ledger and its own numbering. Post runs each entry
 * inside the unit of work. The numbering and stock tests build their own DocumentService and
 * InventoryEngine over the same audit context.
 */
using PublishingERP.Domain;

namespace PublishingERP.Tests;

/// <summary>The domain's own rules: posting, numbering, stock and the fiscal calendar.</summary>
public class DomainTests
{
    private static readonly Currency Egp = new("EGP", 2);
    /// <summary>
    /// Falls inside the only period the constructor opens, so every Post lands in March 2026 unless
    /// a test closes that period.
    /// </summary>
    private static readonly DateOnly March = new(2026, 3, 10);

    private readonly AuditContext _audit = new(new SystemClock());
    private readonly AuditLog _log = new();
    private readonly Ledger _ledger = new();
    private readonly ChartOfAccounts _chart = new();
    private readonly FiscalCalendar _calendar = new();
    private readonly PostingEngine _posting;
    private readonly UnitOfWork _transaction;

    public DomainTests()
    {
        // Signs in before the engines are built, so every post and log entry below runs under the
        // user "admin".
        _audit.SignIn("admin");
        _chart.Add(new Account("1110", "الخزينة", AccountType.Asset, IsPostable: true));
        _chart.Add(new Account("4110", "المبيعات", AccountType.Revenue, IsPostable: true));
        // Only this period is open; ClosedPeriodRefusesPosting closes it, and the same Post must
        // then throw.
        _calendar.Open(2026, 3);
        _posting = new PostingEngine(_ledger, _chart, new AccountMapping(), new PostingRuleSet(), _calendar,
            _audit, _log, new PartyRegistry());
        _transaction = new UnitOfWork(_audit, _log, _ledger, _chart, _calendar);
    }

    /// <summary>
    /// Debits account 1110 and credits 4110 by the two amounts. Equal amounts give a balanced
    /// entry; unequal amounts give one the engine must refuse.
    /// </summary>
    private JournalEntry Post(decimal debit, decimal credit) => _transaction.Run("Journal", () =>
        _posting.PostLines(March, Egp, "Voucher", "V1", null, "بيع نقدي",
        [
            new JournalLine("1110", Side.Debit, Money.Of(debit, Egp)),
            new JournalLine("4110", Side.Credit, Money.Of(credit, Egp)),
        ], "test"));

    [Fact]
    public void BalancedEntryPostsAndUnbalancedIsRefused()
    {
        // A debit of 100 on 1110 against a credit of 100 on 4110 leaves 1110 at 100 and the trial
        // balance difference at 0.
        var entry = Post(100m, 100m);

        Assert.Equal(1, entry.Number);
        Assert.Equal(100m, _ledger.BalanceOf("1110", "EGP"));
        Assert.Equal(0m, _ledger.TrialBalanceDifference());

        // A debit of 100 against a credit of 90 is refused. The next two checks show it left no
        // entry and used up no number, because the following balanced post is numbered 2.
        Assert.Throws<DomainException>(() => Post(100m, 90m));
        Assert.Single(_ledger.All);
        Assert.Equal(2, Post(50m, 50m).Number);
    }

    [Fact]
    public void ClosedPeriodRefusesPosting()
    {
        // With March closed, a post dated 10 March must throw and leave the ledger empty.
        _calendar.For(March).Close();

        Assert.Throws<DomainException>(() => Post(100m, 100m));
        Assert.Empty(_ledger.All);
    }

    [Fact]
    public void NumberingPatternGivesTheNextNumbers()
    {
        var documents = new DocumentService(_audit, _log);
        documents.DefineType(new DocumentType("SINV", "فاتورة بيع", "INV", "Sale.Cash"));
        // Per the checks below, {P} takes the type's prefix "INV", {YY} the two-digit year, and
        // {NNN} a three-digit counter. The counter restarts at 001 when the year changes to 2027.
        documents.SetPattern("SINV", new NumberPattern("{P}/{YY}/{NNN}"));

        string Number(DateOnly date)
        {
            // A document is created, given a line and approved before AssignNumber is called; the
            // helper keeps that order for every number.
            var doc = documents.Create("SINV", date, "C1", "B1", Egp);
            doc.AddLine(new DocumentLine("BK1", 1m, 10m));
            documents.Approve(doc);
            return documents.AssignNumber(doc);
        }

        Assert.Equal("INV/26/001", Number(March));
        Assert.Equal("INV/26/002", Number(March));
        Assert.Equal("INV/27/001", Number(new DateOnly(2027, 1, 2)));
        // A pattern using {Y} is refused at construction.
        Assert.Throws<DomainException>(() => new NumberPattern("{P}-{Y}"));
    }

    [Fact]
    public void StockMovesKeepTheAverageCost()
    {
        var inventory = new InventoryEngine(Egp, _audit);
        inventory.Register(new StockLocation("WH-MAIN", "المخزن الرئيسي", LocationKind.Own));
        inventory.Register(new StockItem("BK1", "ديوان", StockItemKind.Book, Isbn: "9780306406157"));

        // The amount passed here is the total value, not the unit cost. Ten copies worth 100 cost
        // 10 each; ten more worth 140 cost 14 each. The average is (100 + 140) / 20 = 12, which is
        // what the second Receive returns.
        inventory.Receive(March, "BK1", "WH-MAIN", 10m, 100m, "Document", "D1", "استلام");
        Assert.Equal(12m, inventory.Receive(March, "BK1", "WH-MAIN", 10m, 140m, "Document", "D2", "استلام"));

        // Issuing 5 at the average of 12 costs 60. That leaves 15 copies worth 15 × 12 = 180.
        Assert.Equal(60m, inventory.Issue(March, "BK1", "WH-MAIN", 5m, "Document", "D3", "صرف"));
        Assert.Equal(15m, inventory.QuantityAt("BK1", "WH-MAIN"));
        Assert.Equal(180m, inventory.InventoryValue("BK1"));
        // Asking for 16 when only 15 are on hand is refused.
        Assert.Throws<DomainException>(() => inventory.Issue(March, "BK1", "WH-MAIN", 16m, "Document", "D4", "صرف"));
    }
}
