namespace PublishingERP.Application;

using PublishingERP.Domain;

/// <summary>One VAT grouping (a tax category, or a single non-document booking).</summary>
public sealed record VatLine(string Key, decimal? Base, decimal? Tax, string? Detail = null);

/// <summary>The tax-authority VAT report: standard, zero-rated, exempt, out-of-scope and
/// uncategorised sales; purchases by category; plus returns sorted out rather than netted into
/// the base. Figures are posted-transaction only, in the book currency. Closing is what the
/// ledger's tax accounts stand at, so it has to equal the opening plus the movement.
/// The report separates what the posted transactions say from what the ledger recorded directly.</summary>
public sealed record VatReport(
    IReadOnlyList<VatLine> Output, decimal OutputTax,
    IReadOnlyList<VatLine> Input, decimal InputTax,
    IReadOnlyList<VatLine> Other, decimal OtherNet,
    decimal Opening)
{
    /// <summary>
    /// A positive Net means more output tax than input tax.
    /// </summary>
    public decimal Net => OutputTax - InputTax;

    /// <summary>The change the ledger's tax accounts recorded this period — the transactions plus
    /// every booking on a tax account that no document covers. Net is the transaction figure,
    /// Other the non-transaction one recorded elsewhere.</summary>
    public decimal LedgerMovement => Net + OtherNet;

    /// <summary>What the series stands at: the opening plus the movement.</summary>
    public decimal Closing => Opening + LedgerMovement;
}

public static class TaxReports
{
    public const string Standard = "Standard";
    public const string ZeroRated = "ZeroRated";
    public const string Exempt = "Exempt";
    public const string OutOfScope = "OutOfScope";
    public const string Returns = "Returns";
    public const string Uncategorized = "Uncategorized";

    private static readonly string[] SaleTypes = { "SINV", "CSAL", "POSI" };
    private static readonly string[] PurchaseTypes = { "PURI", "PINV", "SRVINV", "EXP" };

    // Returns are not netted by category: a return is a different direction, and netting it
    // would attribute it to a category it was not sold in. They are sorted out into a Returns
    // bucket on their own side, and expense claims go under a single heading.

    public static VatReport Vat(DocumentService documents, Ledger ledger, AccountMapping mapping, string currency,
        DateOnly? from = null, DateOnly? to = null)
    {
        var outputAccount = mapping.IsMapped("Tax.Output")
            ? mapping.Resolve("Tax.Output") : null;
        var inputAccount = mapping.IsMapped("Tax.Input")
            ? mapping.Resolve("Tax.Input") : null;
        // An unmapped tax account matches nothing, so its movement is zero and no entry counts as
        // touching it.
        static bool Account(string? account, JournalLine l) =>
            account is not null && string.Equals(l.AccountCode, account, StringComparison.OrdinalIgnoreCase);
        // Output tax sits on the credit side, so its sign is flipped; a net credit of 200 shows as
        // +200 output tax.
        decimal OutputMove(JournalEntry e) => -e.Lines.Where(l => Account(outputAccount, l)).Sum(l => l.Signed);
        decimal InputMove(JournalEntry e) => e.Lines.Where(l => Account(inputAccount, l)).Sum(l => l.Signed);
        bool InPeriod(DateOnly d) => (!from.HasValue || d >= from.Value) && (!to.HasValue || d <= to.Value);

        var bySide = new Dictionary<(bool output, string key), (decimal net, decimal tax)>();
        void Add(bool output, string key, decimal amount, decimal tax)
        {
            // A missing key starts from (0, 0), so repeated adds for one side and category
            // accumulate.
            var current = bySide.GetValueOrDefault((output, key));
            bySide[(output, key)] = (current.net + amount, current.tax + tax);
        }

        var inDocuments = new HashSet<long>();
        foreach (var d in documents.All.Where(d => d.JournalEntryNumber is not null
                                                   && d.Status == DocumentStatus.Posted
                                                   && InPeriod(d.Date)))
        {
            var sale = SaleTypes.Contains(d.Type.Code);
            var returned = d.Type.Code == "SRET";
            var purchase = PurchaseTypes.Contains(d.Type.Code);
            var purchaseReturn = d.Type.Code == "PURT";
            if (!(sale || returned || purchase || purchaseReturn)) continue;

            var entry = ledger.Get(d.JournalEntryNumber!.Value);
            // Entries in another currency are skipped before being recorded in inDocuments, so
            // their tax bookings are not excluded from Other later on.
            if (!string.Equals(entry.Currency, currency, StringComparison.OrdinalIgnoreCase)) continue; // posted in the book currency only
            inDocuments.Add(entry.Number);
            var output = sale || returned;
            var movedTax = output ? OutputMove(entry) : InputMove(entry);

            if (returned || purchaseReturn)
            {
                // A return is the other direction, by its full net, with the tax the ledger moved.
                Add(output, Returns, -d.Net, movedTax);
            }
            else if (d.Type.Code == "EXP")
            {
                // Expense claims are not split by category: Standard when the ledger moved tax,
                // Uncategorized otherwise.
                Add(false, movedTax != 0 ? Standard : Uncategorized, d.Net, movedTax);
            }
            else
            {
                foreach (var g in d.Lines.GroupBy(l => l.TaxCategory))
                    Add(output, g.Key.ToString(), g.Sum(l => l.Net(d.Currency)), 0);
                // Category lines carry only the base, and all the tax the ledger moved goes to
                // Standard, so the summed tax matches the ledger movement even when no line is
                // standard-rated.
                Add(output, Standard, 0, movedTax); // tax with no taxed base — kept so the movement reconciles
            }
        }

        // The summary lists each category that carries a base or tax, in a fixed order.
        var categories = new[] { Standard, ZeroRated, Exempt, OutOfScope, Uncategorized, Returns };
        // Categories with zero base and zero tax are left out; any category outside this list is
        // never shown.
        IReadOnlyList<VatLine> Summarise(bool output) => categories
            .Where(k => bySide.TryGetValue((output, k), out var v) && (v.net != 0 || v.tax != 0))
            .Select(k => new VatLine(k, bySide[(output, k)].net, bySide[(output, k)].tax)).ToList();

        // Tax-account bookings before the period make up the opening; those in the period that no
        // document covers are listed as Other.
        var other = new List<VatLine>();
        decimal otherNet = 0, opening = 0;
        foreach (var e in ledger.Entries.Where(e => string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase)))
        {
            var net = OutputMove(e) - InputMove(e);
            // A tax-account entry whose lines cancel out still counts, so it can show in Other
            // with a zero net; entries that never touch either account are dropped.
            if (net == 0 && !e.Lines.Any(OutputOrInput)) continue;       // only entries that touch a tax account
            // Everything before the period start goes to the opening; with no start date the
            // opening stays zero and every entry is judged by the period and document checks.
            if (from.HasValue && e.Date < from.Value) { opening += net; continue; }
            // Entries already counted through a document are left out so their tax is not reported
            // twice.
            if (!InPeriod(e.Date) || inDocuments.Contains(e.Number)) continue;
            otherNet += net;
            other.Add(new VatLine(e.Number.ToString(System.Globalization.CultureInfo.InvariantCulture), null, net)
            {
                Detail = e.DocumentNumber is { Length: > 0 } n ? n + " — " + e.Description : e.Description,
            });
        }

        // Declared after the loop that uses it, which a local function allows.
        bool OutputOrInput(JournalLine l) => Account(outputAccount, l) || Account(inputAccount, l);
        var outputLines = Summarise(output: true);
        var inputLines = Summarise(output: false);
        // Output and input tax totals come only from the listed lines, which carry every non-zero
        // tax.
        return new VatReport(outputLines, outputLines.Sum(l => l.Tax.GetValueOrDefault()), inputLines, inputLines.Sum(l => l.Tax.GetValueOrDefault()), other, otherNet, opening);
    }
}
