using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
///     Turns what the application holds into printable documents, and applies the company's print
///     and appearance settings to them: which columns show, whose names sign, which details of the
///     company head the page, and on which paper it prints. A print never changes a journal line
///     or a stock balance.
/// </summary>
public static class PrintBuilder
{
    /// <summary>Labels on one sheet.</summary>
    public const int LabelsPerSheet = 24;

    /// <summary>A number or code isolated so it keeps its own direction on a right-to-left page.</summary>
    private static string Iso(string s)
    {
        return Display.Isolate(s);
    }

    /// <summary>
    /// Apply with the company profile of the session.
    /// </summary>
    public static PrintDocument Apply(ErpSession s, PrintDocument d)
    {
        return Apply(s.Kernel.Profile, d);
    }

    /// <summary>
    /// Adapts a printable document to the company's print settings: visible columns, signatures,
    /// footer, logo, second name, header line and paper.
    /// </summary>
    public static PrintDocument Apply(CompanyProfile profile, PrintDocument d)
    {
        var style = profile.PrintStyle;
        var (columns, rows) = VisibleColumns(d, style);

        var footerNote = string.IsNullOrWhiteSpace(profile.PrintFooter) ? null : profile.PrintFooter.Trim();

        // A logo that does not decode prints as no logo.
        byte[]? logo = null;
        if (style.LogoPosition != "none")
        {
            var data = profile.Logo;
            if (data is { Length: > 0 })
                try
                {
                    logo = Convert.FromBase64String(data);
                }
                catch (FormatException)
                {
                    logo = null;
                }
        }

        // The company's other name, printed beside the first where both are asked for.
        var otherName = d.RightToLeft ? profile.EnglishName : profile.Name;

        return d with
        {
            Columns = columns,
            Rows = rows,
            Signatures = profile.ShowSignatures ? Signatures(d.Signatures, style) : [],
            Footer = style.ShowPrintedBy ? d.Footer : "",
            FooterNote = footerNote,
            Style = style,
            Logo = logo,
            CompanySecond = style.BothNames && !string.IsNullOrWhiteSpace(otherName) && otherName.Trim() != d.Company ? otherName.Trim() : null,
            HeaderLine = string.IsNullOrWhiteSpace(style.HeaderLine) ? null : style.HeaderLine.Trim(),
            Page = d.Page == PrintPage.A4 && style.DocumentPaper == "A5"
                ? PrintPage.A5
                : d.Page == PrintPage.A5Landscape && style.VoucherPaper == "A4"
                    ? PrintPage.A4
                    : d.Page
        };
    }

    // ── the columns and rows the office asked for ──
    /// <summary>
    /// The columns and rows after the company has switched a column off: the line number, the
    /// line tax, and the discount when it is off or no line carries one. Returns the originals
    /// untouched when nothing is switched off.
    /// </summary>
    private static (IReadOnlyList<PrintColumn>, IReadOnlyList<IReadOnlyList<string>>) VisibleColumns(
        PrintDocument d, PrintStyle style)
    {
        var keep = new List<int>();
        for (var i = 0; i < d.Columns.Count; i++)
        {
            var index = i;
            var visible = d.Columns[i].Kind switch
            {
                PrintColumnKind.LineNumber => style.ShowLineNumber,
                PrintColumnKind.Discount => style.ShowDiscount &&
                                            d.Rows.Any(r => index < r.Count && !IsZero(r[index])),
                PrintColumnKind.LineTax => style.ShowLineTax,
                _ => true
            };
            if (visible) keep.Add(i);
        }

        return keep.Count == d.Columns.Count
            ? (d.Columns, d.Rows)
            : (keep.Select(i => d.Columns[i]).ToList(), d.Rows.Select(r => keep.Select(i => i < r.Count ? r[i] : "").ToList()).ToList());

        // An empty cell, or one whose digits are all zeros.
        static bool IsZero(string cell)
        {
            return cell.Length == 0 || (cell.Any(char.IsDigit) && cell.All(ch => !char.IsDigit(ch) || ch == '0'));
        }
    }

    // ── the lines that say who signed ──
    /// <summary>The signature lines: each name the company set replaces the document's own line,
    /// and a name beyond the document's lines is added only right after the last of them.</summary>
    private static IReadOnlyList<string> Signatures(IReadOnlyList<string> own, PrintStyle style)
    {
        var overrides = new[] { style.Signature1, style.Signature2, style.Signature3 };
        var merged = own.ToList();
        for (var i = 0; i < overrides.Length; i++)
            if (!string.IsNullOrWhiteSpace(overrides[i]))
            {
                if (i < merged.Count)
                    merged[i] = overrides[i].Trim();
                else if (i == merged.Count) merged.Add(overrides[i].Trim());
            }

        return merged;
    }

    /// <summary>A line of items — name and code or barcode. The code only where it is asked for, and its label is already on the heading.</summary>
    private static string ItemText(CompanyProfile p, string name, string code)
    {
        return !p.PrintStyle.ShowItemCode || string.IsNullOrWhiteSpace(code) ? name : name + "  " + Iso(code);
    }


    // ── items by their name ──
    /// <summary>An item by its name, with its ISBN or code where the company asked for codes; the bare identifier when the item is gone.</summary>
    private static string ItemText(ErpSession s, string itemId)
    {
        var item = s.Kernel.Inventory.FindItem(itemId);
        return item is null ? Iso(itemId) : ItemText(s.Kernel.Profile, Names.Of(item), item.Isbn ?? item.Id);
    }

    // ── amount in words, when this company prints it ──
    /// <summary>The amount in words — only where the office asked for it, otherwise null.</summary>
    private static string? Words(CompanyProfile p, decimal amount, Currency c)
    {
        return p.PrintStyle.ShowAmountInWords ? Texts.Format("Print.AmountInWords", AmountInWords.Of(amount, c)) : null;
    }


    /// <summary>The non-blank lines joined, or null when there are none.</summary>
    private static string? Joined(params string?[] lines)
    {
        var parts = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        return parts.Count == 0 ? null : string.Join("\n", parts);
    }

    /// <summary>A line's tax — the category's name for a line outside the standard rate, and its percent for one within it.</summary>
    private static string LineTax(DocumentLine l)
    {
        return l.TaxCategory != TaxCategory.Standard
            ? TaxText.Name(l.TaxCategory, l.TaxRate)
            : TaxText.Percent(l.TaxRate) + "%";
    }


    // ── documents ──
    /// <summary>
    ///     The columns of a document's lines, with the price column's heading given by the caller.
    /// </summary>
    private static PrintColumn[] LineColumns(string priceKey = "Col.Price")
    {
        return
        [
            new PrintColumn(Texts.Get("Col.Line"), 0.5f, false, PrintColumnKind.LineNumber),
            new PrintColumn(Texts.Get("Col.Item"), 5.0f, false),
            new PrintColumn(Texts.Get("Col.Quantity"), 1.2f, true),
            new PrintColumn(Texts.Get(priceKey), 1.4f, true),
            new PrintColumn(Texts.Get("Col.Discount"), 1.3f, true, PrintColumnKind.Discount),
            new PrintColumn(Texts.Get("Print.LineTax"), 1.2f, true, PrintColumnKind.LineTax),
            new PrintColumn(Texts.Get("Col.Net"), 1.6f, true)
        ];
    }

    // ── one row of a document's lines ──
    private static IReadOnlyList<string> LineRow(ErpSession s, DocumentLine l, int index, Currency c)
    {
        return
        [
            (index + 1).ToString(CultureInfo.InvariantCulture),
            ItemText(s, l.ItemId),
            Display.AsQuantity(l.Quantity),
            Display.Money(l.UnitPrice, Math.Max(c.Decimals, 2)),
            Display.Money(l.DiscountAmount, c.Decimals),
            LineTax(l),
            Display.Money(l.Net(c), c.Decimals)
        ];
    }

    /// <summary>
    ///     What the box between the lines and the totals says on an invoice: the amount in words
    ///     and the tax summary.
    /// </summary>
    /// <param name="d">The invoice or return being printed.</param>
    private static string? InvoiceNote(CompanyProfile p, PublishingERP.Domain.Document d, Currency c)
    {
        var rate = d.Lines
            .Where(l => l.TaxCategory == TaxCategory.Standard)
            .Select(l => l.TaxRate).FirstOrDefault();
        return Joined(
            Words(p, d.Total, c),
            TaxText.Summary(d.Lines.ToList(), c, rate)
        );
    }

    /// <summary>The tax total's label — its rate when the standard-rated lines share one, and a mixed label when they do not.</summary>
    private static string TaxLabel(PublishingERP.Domain.Document d)
    {
        var rates = d.Lines.Where(l => l.TaxCategory == TaxCategory.Standard).Select(l => l.TaxRate)
            .Distinct().ToList();
        if (rates.Count == 0) rates.Add(0);
        return rates.Count != 1
            ? Texts.Get("Print.TaxMixed")
            : Texts.Format("Print.Tax", (rates[0] * 100m).ToString("0.##", CultureInfo.InvariantCulture));
    }

    /// <summary>The company's name as the page prints it — its English name on a left-to-right page when it has one.</summary>
    internal static string Company(ErpSession s)
    {
        if (!Texts.IsRightToLeft)
        {
            var english = s.Kernel.Profile.EnglishName;
            if (!string.IsNullOrEmpty(english))
                return english;
        }

        return s.Kernel.CompanyName;
    }

    // ── a money cell ──
    /// <summary>A money cell; a zero amount prints as a bare 0.</summary>
    private static string Money(ErpSession s, decimal v)
    {
        return v == 0 ? "0" : Display.Money(v, s.Currency.Decimals);
    }

    /// <summary>The page's last line: who printed it and on what date, and — when the document was posted — who posted it. See <see cref="AuditStamp" />.</summary>
    private static string Footer(ErpSession s, PublishingERP.Domain.Document? d)
    {
        var printed = Texts.Format("Print.PrintedBy", Iso(s.Audit.CurrentUserId ?? ""), Iso(Display.Date(s.Today)));
        AuditStamp? posted = d?.Posted;
        return posted is null
            ? printed
            : Texts.Format("Print.PostedBy", Iso(posted.UserId)) + "   |   " + printed;
    }

    /// <summary>A number made safe as a file name: every character a file name cannot hold becomes a dash.</summary>
    private static string Safe(string number)
    {
        return string.Concat(number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
    }

    /// <summary>
    ///     The company's line under its name — the details its print settings show, joined in the
    ///     page's direction. A short part keeps its spaces from breaking across lines.
    /// </summary>
    public static string CompanyLine(PublishingERP.Domain.CompanyProfile p)
    {
        var s = p.PrintStyle;
        var parts = new List<string>();
        if (s.ShowLegalName) Add(p.LegalName, null);
        if (s.ShowAddress) Add(p.Address);
        if (s.ShowPhone) Add(p.Phone, Texts.Get("Print.Company.Phone"));
        if (s.ShowEmail && !string.IsNullOrWhiteSpace(p.Email)) parts.Add(Iso(p.Email.Trim()));
        if (s.ShowWebsite && !string.IsNullOrWhiteSpace(p.Website)) parts.Add(Iso(p.Website.Trim()));
        if (s.ShowTaxNumber) Add(p.TaxNumber, Texts.Get("Print.Company.TaxNumber"));
        if (s.ShowRegister) Add(p.CommercialRegister, Texts.Get("Print.Company.Register"));
        var words = parts.Select(part => part.Length <= 60 ? part.Replace(' ', '\u00A0') : part);
        return string.Join(Texts.IsRightToLeft ? "   \u200F|\u200F   " : "   |   ", words);

        void Add(string? value, string? label = null)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            parts.Add(label is null ? value.Trim() : label + ":\u00A0" + Iso(value.Trim()));
        }
    }

    /// <summary>The counterparty's line — its name and code, the bare code when the party is gone,
    /// and the cash customer when there is none.
    /// </summary>
    private static string PartyLine(ErpSession s, string? code)
    {
        if (code is null) return Texts.Get("Sale.CashCustomer");
        var party = s.Kernel.Parties.Find(code);
        return party is null ? Iso(code) : Names.Of(party) + " (" + Iso(party.Code) + ")";
    }


    /// <summary>
    ///     The invoice of a posted SALE or SALES RETURN, by document id. A return is printed
    ///     against the invoice it was made of.
    /// </summary>
    public static PrintDocument Invoice(ErpSession s, string documentId)
    {
        var doc = s.Kernel.Documents.Get(documentId);
        var returned = doc.Type.Code == "SRET";
        var salesId = returned ? doc.References.FirstOrDefault() ?? "" : documentId;
        var row = s.Sales.Invoices(s.Kernel.Ledger).FirstOrDefault(r => r.DocumentId == salesId);
        if (row is null || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));
        var c = doc.Currency;

        // ── the head ──
        var party = doc.PartnerId is not null ? s.Kernel.Parties.Find(doc.PartnerId) : null;
        List<(string, string)> head =
        [
            (Texts.Get(returned ? "Col.ReturnNo" : "Col.InvoiceNo"), Iso(doc.Number)),
            (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date))),
            (Texts.Get("Sale.PaymentLabel"), Texts.Get("Sale.Payment." + row.Payment)),
            (Texts.Get("Sale.Customer"), PartyLine(s, doc.PartnerId))
        ];
        if (!returned && doc.ValidUntil is { } due) head.Add((Texts.Get("Due.Label"), Iso(Display.Date(due))));

        if (returned) head.Add((Texts.Get("Return.OfInvoice"), Iso(row.Number)));
        var tax = party?.TaxNumber;
        if (tax is not null) head.Add((Texts.Get("Card.Party.TaxNumber"), Iso(tax)));
        string? address;
        if ((address = party?.Address) is not null) head.Add((Texts.Get("Card.Party.Address"), address));

        var rows = doc.Lines.Select((l, i) => LineRow(s, l, i, c)).ToList();

        return new PrintDocument(
            Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get(returned ? "Print.Return" : "Print.Invoice." + row.Payment),
            doc.Number ?? "", head, LineColumns(),
            rows,
            [
                (Texts.Get("Sale.NetTotal"), Money(s, doc.Net)),
                (TaxLabel(doc), Money(s, doc.Tax)),
                (Texts.Format("Print.Total", Iso(c.Code)), Money(s, doc.Total))
            ],
            InvoiceNote(s.Kernel.Profile, doc, c),
            [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Receiver")],
            Footer(s, doc),
            PrintPage.A4);
    }

    /// <summary>
    ///     A sample page with one fictitious line, for trying the print setup.
    /// </summary>
    public static PrintDocument Sample(ErpSession s)
    {
        var c = s.Currency;
        return new PrintDocument("sample.pdf", Company(s), CompanyLine(s.Kernel.Profile), Texts.Get("PrintSetup.SampleTitle"),
            Iso("0000"),
            [
                (Texts.Get("Voucher.Date"), Iso(Display.Date(s.Today))),
                (Texts.Get("Col.Party"), Texts.Get("PrintSetup.SampleParty"))
            ],
            new PrintColumn[]
            {
                new(Texts.Get("Col.Line"), 0.5f, false), new(Texts.Get("Col.Item"), 5.0f, false),
                new(Texts.Get("Col.Quantity"), 1.2f, true), new(Texts.Get("Col.Price"), 1.4f, true),
                new(Texts.Get("Col.Net"), 1.6f, true)
            },
            [["1", Texts.Get("PrintSetup.SampleItem"), "10", Display.Money(100, c.Decimals), Display.Money(1000, c.Decimals)]],
            [(Texts.Format("Print.Total", Iso(c.Code)), Display.Money(1000, c.Decimals))],
            Texts.Get("PrintSetup.SampleNote"),
            [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Receiver")],
            Footer(s, null), PrintPage.A4);
    }

    // ── preview — the paper the switches describe ──
    /// <summary>Reads the session and delegates to the explicit-profile overload.</summary>
    public static PrintDocument Preview(ErpSession s, CompanyProfile p, PrintSampleKind kind)
    {
        return Preview(p, kind, s.Currency, s.Today, s.CompanySettings.VatRate, s.Audit.CurrentUserId ?? "");
    }

    /// <summary>
    ///     One sample page per <see cref="PrintSampleKind" />, with the same fictitious amounts on all of them,
    ///     so a page looks different only because of what the switches say.
    /// </summary>
    public static PrintDocument Preview(CompanyProfile p, PrintSampleKind kind, Currency c, DateOnly today, decimal rate,
                                        string user)
    {
        var year = today.Year.ToString(CultureInfo.InvariantCulture);
        var company = !Texts.IsRightToLeft && !string.IsNullOrEmpty(p.EnglishName)
            ? p.EnglishName
            : p.Name;
        var customer = Texts.Get("PrintSetup.Sample.Customer") + " (" + Iso("CUS-001") + ")";
        var number = "INV-B01-" + year + "-0003";
        var date = Iso(Display.Date(today));
        var footer = Texts.Format("Print.PrintedBy", Iso(user), date);
        var posted = Texts.Format("Print.PostedBy", Iso(user)) + "   |   " + footer;

        // The same three fictitious lines for every page, shaped the way
        // one sales-invoice line is shaped.
        var lines = new[]
        {
            (Texts.Get("PrintSetup.Sample.Item1"), "978-977-000-001-4", 40m, 150m, 300m),
            (Texts.Get("PrintSetup.Sample.Item2"), "978-977-000-014-1", 25m, 220m, 0m),
            (Texts.Get("PrintSetup.Sample.Item3"), "978-977-000-022-6", 60m, 85m, 100m)
        };
        var net = lines.Sum(l => l.Item3 * l.Item4 - l.Item5);
        var tax = c.Round(net * rate);
        string Cell(decimal v) => Display.Money(v, c.Decimals);
        var rows = lines.Select((l, i) => (IReadOnlyList<string>)
            [(i + 1).ToString(CultureInfo.InvariantCulture), ItemText(p, l.Item1, l.Item2), Display.AsQuantity(l.Item3),
             Display.Money(l.Item4, Math.Max(c.Decimals, 2)),
             Cell(l.Item5), TaxText.Percent(rate) + "%", Cell(l.Item3 * l.Item4 - l.Item5)]).ToList();
        var totals = new[]
        {
            (Texts.Get("Sale.NetTotal"), Cell(net)),
            (Texts.Format("Print.Tax", TaxText.Percent(rate)), Cell(tax)),
            (Texts.Format("Print.Total", Iso(c.Code)), Cell(net + tax))
        };
        var columns = LineColumns();
        var signatures = new[] { Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Receiver") };

        var doc = kind switch
        {
            // A receipt prints as a voucher, landscape on A5.
            PrintSampleKind.Receipt => new PrintDocument("sample.pdf", company, CompanyLine(p), Texts.Get("Voucher.Type.RCV"),
                "RCV-B01-" + year + "-0007",
                [(Texts.Get("Col.VoucherNo"), Iso("RCV-B01-" + year + "-0007")), (Texts.Get("Col.Date"), date),
                (Texts.Get("Voucher.Party"), customer),
                (Texts.Get("Voucher.Description"), Texts.Format("PrintSetup.Sample.Payment", Iso(number)))],
                new PrintColumn[]
                {
                    new(Texts.Get("Col.Account"), 4.0f, false), new(Texts.Get("Col.Party"), 3.0f, false),
                    new(Texts.Get("Col.Debit"), 1.6f, true), new(Texts.Get("Col.Credit"), 1.6f, true)
                },
                [
                    new[] { Texts.Get("PrintSetup.Sample.Cash"), "", Cell(6498), "" },
                    new[] { Texts.Get("PrintSetup.Sample.Receivables"), Texts.Get("PrintSetup.Sample.Customer"), "", Cell(6498) }
                ],
                [(Texts.Format("Print.Amount", Iso(c.Code)), Cell(6498))],
                Words(p, 6498, c),
                [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Cashier"), Texts.Get("Print.Sign.Payer")],
                posted, PrintPage.A5Landscape),
            PrintSampleKind.Quotation => new PrintDocument("sample.pdf", company, CompanyLine(p), Texts.Get("Print.Quotation"),
                "QUO-B01-" + year + "-0002",
                [(Texts.Get("Col.QuotationNo"), Iso("QUO-B01-" + year + "-0002")), (Texts.Get("Col.Date"), date),
                (Texts.Get("Quote.ValidUntil"), Iso(Display.Date(today.AddDays(30)))),
                (Texts.Get("Sale.Customer"), customer)],
                columns, rows, totals, Texts.Get("Print.QuotationNote"),
                [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Manager")], posted, PrintPage.A4),
            PrintSampleKind.Statement => new PrintDocument("sample.pdf", company, CompanyLine(p),
                Texts.Get("Statement.Title.All"), "CUS-001",
                [(Texts.Get("Voucher.Party"), customer),
                (Texts.Get("Print.PeriodLabel"), Texts.Get("Print.AllPeriods")),
                (Texts.Get("Print.Opening"), VoucherText.Side(0, c.Decimals))],
                new PrintColumn[]
                {
                    new(Texts.Get("Col.Date"), 1.3f, false), new(Texts.Get("Col.Document"), 2.6f, false),
                    new(Texts.Get("Col.Description"), 3.0f, false), new(Texts.Get("Col.Debit"), 1.4f, true),
                    new(Texts.Get("Col.Credit"), 1.4f, true), new(Texts.Get("Col.Balance"), 1.8f, true)
                },
                [
                    new[]
                    {
                        date, Iso(number), Texts.Get("Print.Invoice.Credit"), Cell(net + tax), Cell(0),
                        VoucherText.Side(net + tax, c.Decimals)
                    },
                    new[]
                    {
                        date, Iso("RCV-B01-" + year + "-0007"), Texts.Get("Voucher.Type.RCV"), Cell(0), Cell(6498),
                        VoucherText.Side(net + tax - 6498, c.Decimals)
                    }
                ],
                [
                    (Texts.Get("Col.Debit"), VoucherText.Total(net + tax, c.Decimals)),
                    (Texts.Get("Col.Credit"), VoucherText.Total(6498, c.Decimals)),
                    (Texts.Get("Print.Closing"), VoucherText.Side(net + tax - 6498, c.Decimals))
                ],
                Texts.Get("Print.StatementNote"), [Texts.Get("Print.Sign.Accountant")], footer,
                PrintPage.A4),
            _ => new PrintDocument("sample.pdf", company, CompanyLine(p), Texts.Get("Print.Invoice.Credit"), number,
                [(Texts.Get("Col.InvoiceNo"), Iso(number)), (Texts.Get("Col.Date"), date),
                (Texts.Get("Sale.PaymentLabel"), Texts.Get("Sale.Payment.Credit")),
                (Texts.Get("Sale.Customer"), customer),
                (Texts.Get("Card.Party.TaxNumber"), Iso("200-123-456"))],
                columns, rows, totals,
                Words(p, net + tax, c),
                signatures, posted, PrintPage.A4)
        };
        // Through the SAME transform the real document gets — otherwise the office would be
        // watching one layout with switches it is no longer looking at.
        return Apply(p, doc);
    }

    // ── warehouse labels and sheets ──
    /// <summary>
    ///     Shelf or carton labels, each item repeated as many times as asked. A label carries the item's
    ///     barcode where its ISBN makes one, and its identifier where it does not.
    /// </summary>
    public static PrintDocument Labels(ErpSession s, LabelKind kind, string? locationId,
                                       IReadOnlyList<(string ItemId, int Quantity)> items)
    {
        if (items.Count == 0 || items.All(i => i.Quantity <= 0))
            throw new DomainException(Texts.Get("WhLabels.Empty"));

        var inventory = s.Kernel.Inventory;
        var labels = new List<PrintLabel>();
        foreach (var (itemId, quantity) in items)
        {
            var item = inventory.FindItem(itemId) ??
                       throw new DomainException(Texts.Format("WhLabels.NotFound", Iso(itemId)));
            var digits = Ean13.Digits(item.Isbn);
            var bars = Ean13.Bars(item.Isbn);
            var code = digits is null ? null : Iso(item.Isbn ?? digits);
            PrintLabel label;
            if (kind == LabelKind.Shelf)
            {
                // The bin where one is set, with its location; otherwise the location alone.
                var lines = new List<string>();
                if (locationId is not null)
                {
                    var bin = inventory.BinOf(item.Id, locationId);
                    lines.Add(bin is null ? Names.Location(s, locationId) : Texts.Format("WhLabels.BinLine", Iso(bin), Names.Location(s, locationId)));
                }

                // A barcode encodes its own number — printing it again beside the bars is the same
                // figure twice.
                if (digits is null) lines.Add(Iso(item.Id));
                label = new PrintLabel(Names.Of(item), lines, null, bars, code);
            }
            else
            {
                var copies = item.CartonQuantity is { } q
                    ? Texts.Format("WhLabels.CartonCopies", Iso(q.ToString(CultureInfo.InvariantCulture)))
                    : null;
                var lines = new List<string>{Company(s)};

                // An item without a barcode carries its identifier on the carton too.
                if (digits is null) lines.Add(Iso(item.Id));
                label = new PrintLabel(Names.Of(item), lines, copies, bars, code);
            }

            for (var i = 0; i < quantity; i++) labels.Add(label);
        }

        return new PrintDocument(kind == LabelKind.Shelf ? "labels-shelf.pdf" : "labels-carton.pdf",
            Company(s), null, Texts.Get(kind == LabelKind.Shelf ? "WhLabels.Shelf" : "WhLabels.Carton"), "",
            [], [], [], [], null, [],
            "", PrintPage.A4) { Labels = labels };
    }

    /// <summary>
    ///     The PICK LIST for one issuable document. Lines are sorted by their BIN first, so the
    ///     shelves are walked once; the blank column on the right is for the picker to mark what
    ///     was actually taken.
    /// </summary>
    public static PrintDocument PickList(ErpSession s, string sourceId)
    {
        var source = s.Kernel.Documents.Get(sourceId);
        if (source.Status != PublishingERP.Domain.DocumentStatus.Posted || !s.Warehouse.IsIssuable(source))
            throw new DomainException(Texts.Get("Print.NotPosted"));

        var location = s.Warehouse.IssueLocation(source);
        var lines = s.Warehouse.Required(source)
            .Select(r => (Line: r, Item: s.Kernel.Inventory.FindItem(r.ItemId),
                          Bin: location is null ? null : s.Kernel.Inventory.BinOf(r.ItemId, location)))
            .OrderBy(x => x.Bin ?? "\uFFFF", StringComparer.Ordinal)
            .ThenBy(x => x.Line.ItemId, StringComparer.Ordinal)
            .ToList();
        var rows = lines.Select((x, i) => (IReadOnlyList<string>)
            [(i + 1).ToString(CultureInfo.InvariantCulture), Iso(x.Bin), Iso(x.Line.ItemId),
             x.Item is null ? Iso(x.Line.ItemId) : Names.Of(x.Item),
             Iso(x.Item?.Isbn), Display.AsQuantity(x.Line.Quantity), ""
            ]).ToList();
        return new PrintDocument("pick-" + Safe(source.Number ?? source.Id) + ".pdf",
            Company(s), CompanyLine(s.Kernel.Profile), Texts.Get("Print.PickList"), source.Number ?? "",
            [(Texts.Get("WhIssue.Col.Source"), Iso(source.Number)),
             (Texts.Get("Col.Date"), Iso(Display.Date(source.Date))),
             (Texts.Get("WhIssue.Col.Party"), IssueText.Party(s, source)),
             (Texts.Get("Stock.Location"), location is null ? "" : Names.Location(s, location))],
            new PrintColumn[]
            {
                new(Texts.Get("Col.Line"), 0.5f, false, PrintColumnKind.LineNumber),
                new(Texts.Get("WhBins.Col.Bin"), 1.3f, false), new(Texts.Get("Col.Code"), 1.4f, false),
                new(Texts.Get("Col.Item"), 4.0f, false), new(Texts.Get("Rep.Col.Isbn"), 1.9f, false),
                new(Texts.Get("Col.Quantity"), 1.0f, true), new(Texts.Get("Print.PickTick"), 0.8f, false)
            },
            rows,
            [(Texts.Get("WhIssue.Col.Copies"), Display.AsQuantity(lines.Sum(x => x.Line.Quantity)))],
            Texts.Get("Print.PickListNote"), [Texts.Get("Print.Sign.Storekeeper")],
            Footer(s, source), PrintPage.A4);
    }

    /// <summary>The delivery note — the exit document the warehouse hands to the carrier with the parcels.</summary>
    public static PrintDocument IssueNote(ErpSession s, string issueId)
    {
        var doc = s.Kernel.Documents.Get(issueId);
        if (doc.Type.Code != "ISS" || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));

        var source = doc.References.Select(r => s.Kernel.Documents.Find(r)).FirstOrDefault(x => x is not null);
        var shipping = WarehouseOperations.ShippingOf(doc);
        var location = doc.LocationId;
        var rows = doc.Lines.Select((l, i) => (IReadOnlyList<string>)
        [
            (i + 1).ToString(CultureInfo.InvariantCulture),
            Iso(location is null ? null : s.Kernel.Inventory.BinOf(l.ItemId, location)), Iso(l.ItemId),
            s.Kernel.Inventory.FindItem(l.ItemId) is { } it ? Names.Of(it) : Iso(l.ItemId),
            Display.AsQuantity(l.Quantity)
        ]).ToList();
        var head = new List<(string, string)>
        {
            (Texts.Get("Cmd.WhIssueNote"), Iso(doc.Number)),
            (Texts.Get("WhIssue.Col.DeliveredOn"), Iso(Display.Date(IssueText.DeliveredOn(doc)))),
            (Texts.Get("WhIssue.Col.Source"), Iso(source?.Number)),
            (Texts.Get("WhIssue.Col.Party"), source is null ? "" : IssueText.Party(s, source)),
            (Texts.Get("Stock.Location"), location is null ? "" : Names.Location(s, location)),
            (Texts.Get("WhIssue.Col.Parcels"), Iso(shipping.Parcels.ToString(CultureInfo.InvariantCulture)))
        };
        if (shipping.Carrier is { } carrier) head.Add((Texts.Get("WhIssue.Col.Carrier"), carrier));
        if (shipping.Tracking is { } tracking) head.Add((Texts.Get("WhIssue.Col.Tracking"), Iso(tracking)));
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Print.IssueNote"), doc.Number ?? "", head,
            new PrintColumn[]
            {
                new(Texts.Get("Col.Line"), 0.5f, false, PrintColumnKind.LineNumber),
                new(Texts.Get("WhBins.Col.Bin"), 1.3f, false), new(Texts.Get("Col.Code"), 1.4f, false),
                new(Texts.Get("Col.Item"), 4.5f, false), new(Texts.Get("Col.Quantity"), 1.1f, true)
            },
            rows, [(Texts.Get("WhIssue.Col.Copies"), Display.AsQuantity(doc.Lines.Sum(l => l.Quantity)))],
            Texts.Get("Print.IssueNoteNote"),
            [Texts.Get("Print.Sign.Storekeeper"), Texts.Get("Print.Sign.Receiver")],
            Footer(s, doc), PrintPage.A4);
    }

    /// <summary>The receipt count on paper — every line, sound and damaged, and how many were short.</summary>
    public static PrintDocument ReceiptCount(ErpSession s, string countId)
    {
        var doc = s.Kernel.Documents.Get(countId);
        if (doc.Type.Code != "RCN" || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));
        var order = s.Warehouse.OrderOf(doc);
        var lines = WarehouseOperations.LinesOf(doc);
        var rows = lines.Select((l, i) => (IReadOnlyList<string>)
        [
            (i + 1).ToString(CultureInfo.InvariantCulture), Iso(l.ItemId),
            s.Kernel.Inventory.FindItem(l.ItemId) is { } it ? Names.Of(it) : Iso(l.ItemId),
            Display.AsQuantity(l.Expected), Display.AsQuantity(l.Sound), Display.AsQuantity(l.Damaged),
            ReceiptText.Short(l.Short)
        ]).ToList();
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Print.ReceiptCount"), doc.Number ?? "",
            [(Texts.Get("WhRcv.Col.Count"), Iso(doc.Number)),
             (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date))),
             (Texts.Get("WhRcv.Col.Order"), Iso(order?.Number)),
             (Texts.Get("WhIssue.Col.Party"), order is null ? "" : ReceiptText.Party(s, order)),
             (Texts.Get("Stock.Location"), doc.LocationId is null ? "" : Names.Location(s, doc.LocationId))],
            [new PrintColumn(Texts.Get("Col.Line"), 0.5f, false, PrintColumnKind.LineNumber),
             new PrintColumn(Texts.Get("Col.Code"), 1.4f, false), new PrintColumn(Texts.Get("Col.Item"), 3.6f, false),
             new PrintColumn(Texts.Get("WhRcv.Col.Expected"), 1f, true),
             new PrintColumn(Texts.Get("WhRcv.Col.Sound"), 1f, true),
             new PrintColumn(Texts.Get("WhRcv.Col.Damaged"), 1f, true),
             new PrintColumn(Texts.Get("WhRcv.Col.Short"), 1.2f, false)],
            rows,
            [(Texts.Get("WhRcv.Col.Sound"), Display.AsQuantity(lines.Sum(l => l.Sound))),
             (Texts.Get("WhRcv.Col.Damaged"), Display.AsQuantity(lines.Sum(l => l.Damaged)))],
            WarehouseOperations.NoteOf(doc) is { } dn ? Texts.Format("Print.ReceiptCountNoteWith", dn) : Texts.Get("Print.ReceiptCountNote"),
            [Texts.Get("Print.Sign.Storekeeper"), Texts.Get("Print.Sign.Accountant")],
            Footer(s, doc), PrintPage.A4);
    }

    /// <summary>
    ///     The STOCK-TAKE SHEET on paper — printed on a BLIND count too: the persons counting must not see the
    ///     machine's figure, so the BOOK and variance columns are left empty there; on an ordinary sheet they
    ///     carry the machine's count.
    /// </summary>
    public static PrintDocument Stocktake(ErpSession s, StocktakeSheet sheet)
    {
        var rows = sheet.Lines.Select((l, i) => (IReadOnlyList<string>)
        [
            (i + 1).ToString(CultureInfo.InvariantCulture), Iso(l.ItemId), l.Name, l.Unit,
            sheet.Blind ? "" : Quantity(l.Book), l.Counted is { } x ? Quantity(x) : "",
            l.Counted is { } cv && !sheet.Blind ? Quantity(cv - l.Book) : ""
        ]).ToList();
        return new PrintDocument("stocktake-" + Display.Date(sheet.Date).Replace('/', '-') + ".pdf",
            Company(s), CompanyLine(s.Kernel.Profile), Texts.Get("Stocktake.Title"), "",
            [(Texts.Get("Voucher.Date"), Iso(Display.Date(sheet.Date))), (Texts.Get("Stock.Location"), sheet.LocationName)],
            new PrintColumn[]
            {
                new(Texts.Get("Col.Line"), 0.5f, false, PrintColumnKind.LineNumber),
                new(Texts.Get("Col.Code"), 1.4f, false), new(Texts.Get("Col.Item"), 4.0f, false),
                new(Texts.Get("Card.Item.Unit"), 1.0f, false), new(Texts.Get("Stocktake.Book"), 1.3f, true),
                new(Texts.Get("Stocktake.Counted"), 1.3f, true), new(Texts.Get("Col.Variance"), 1.3f, true)
            },
            rows, [], Texts.Get("Stocktake.PrintNote"), [Texts.Get("Print.Sign.Storekeeper"), Texts.Get("Print.Sign.Accountant")], Footer(s, null),
            PrintPage.A4);
    }

    // ── publishing ──

    /// <summary>A counted quantity as the sheet prints it.</summary>
    private static string Quantity(decimal v)
    {
        return Display.AsQuantity(v);
    }

    /// <summary>
    ///     The PRINT ORDER as a document — the page the printer reads: the title, the edition,
    ///     the run, its unit cost and its total.
    /// </summary>
    public static PrintDocument PrintOrder(ErpSession s, string documentId)
    {
        var doc = s.Kernel.Documents.Get(documentId);
        if (doc.Type.Code != "PRO" || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));
        var supplier = doc.PartnerId is not null ? s.Kernel.Parties.Find(doc.PartnerId) : null;
        var edition = doc.EditionId is not null ? s.Kernel.Catalog.FindEdition(doc.EditionId) : null;
        var book = edition is null ? null : s.Kernel.Catalog.FindBook(edition.BookId);

        List<(string, string)> head =
        [
            (Texts.Get("Pub.Order.Number"), Iso(doc.Number)),
            (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date)))
        ];
        head.Add((Texts.Get("Card.Printer"), supplier is null ? Iso(doc.PartnerId) : Names.Of(supplier) + " (" + Iso(supplier.Code) + ")"));
        head.Add((Texts.Get("Pub.Order.Due"), doc.ValidUntil is { } due ? Iso(Display.Date(due)) : Texts.Get("Pub.Order.NoDue")));
        head.Add((Texts.Get("Col.Title"), book is null ? Iso(edition?.BookId) : Names.Of(book)));
        head.Add((Texts.Get("Pub.Edition"), edition is null ? "" : Names.Of(edition) + "  " + Iso(edition.Isbn)));

        // A print order prints its single line: the run, its rate and its money total.
        var c = doc.Currency;
        var line = doc.Lines[0];
        var item = s.Kernel.Inventory.FindItem(line.ItemId);
        var rows = new List<IReadOnlyList<string>>
        {
            new[] { "1", item is null ? Iso(line.ItemId) : Names.Of(item), Display.AsQuantity(line.Quantity),
             Display.Money(line.UnitPrice, Math.Max(c.Decimals, 2)),
             Display.Money(c.Round(line.Quantity * line.UnitPrice), c.Decimals) }
        };
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Print.PrintOrder"), doc.Number ?? "", head,
            new PrintColumn[]
            {
                new(Texts.Get("Col.Line"), 0.5f, false), new(Texts.Get("Col.Item"), 5.0f, false),
                new(Texts.Get("Col.PrintRun"), 1.4f, true), new(Texts.Get("Pub.Order.UnitCost"), 1.6f, true),
                new(Texts.Get("Pub.Order.Total"), 1.8f, true)
            },
            rows,
            [(Texts.Format("Print.Total", Iso(c.Code)), Money(s, c.Round(line.Quantity * line.UnitPrice)))],
            string.IsNullOrWhiteSpace(doc.Notes) ? Texts.Get("Print.PrintOrderNote") : Texts.Format("Print.PrintOrderSpec", doc.Notes!),
            [Texts.Get("Print.Sign.Manager"), Texts.Get("Print.Sign.Printer")],
            Footer(s, doc), PrintPage.A4);
    }

    /// <summary>The sales quotation.</summary>
    public static PrintDocument Quotation(ErpSession s, string documentId)
    {
        var doc = s.Kernel.Documents.Get(documentId);
        if (doc.Type.Code != "QUO" || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));
        var party = doc.PartnerId is not null ? s.Kernel.Parties.Find(doc.PartnerId) : null;

        List<(string, string)> head =
        [
            (Texts.Get("Col.QuotationNo"), Iso(doc.Number)),
            (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date)))
        ];
        head.Add((Texts.Get("Quote.ValidUntil"), doc.ValidUntil is { } until ? Iso(Display.Date(until)) : Texts.Get("Quote.NoExpiry")));
        head.Add((Texts.Get("Sale.Customer"), party is null ? Texts.Get("Quote.NoCustomer") : Names.Of(party) + " (" + Iso(party.Code) + ")"));
        if (party?.TaxNumber is { } tax) head.Add((Texts.Get("Card.Party.TaxNumber"), Iso(tax)));
        if (party?.Address is { } address) head.Add((Texts.Get("Card.Party.Address"), address));

        var c = doc.Currency;
        var rows = doc.Lines.Select((l, i) => LineRow(s, l, i, c)).ToList();
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Print.Quotation"), doc.Number ?? "", head, LineColumns(), rows,
            [
                (Texts.Get("Sale.NetTotal"), Money(s, doc.Net)),
                (TaxLabel(doc), Money(s, doc.Tax)),
                (Texts.Format("Print.Total", Iso(c.Code)), Money(s, doc.Total))
            ],
            Texts.Get("Print.QuotationNote"), [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Manager")], Footer(s, doc), PrintPage.A4);
    }

    /// <summary>
    ///     A purchase invoice or purchase return; a return names the invoice it returns.
    /// </summary>
    public static PrintDocument Purchase(ErpSession s, string documentId)
    {
        var doc = s.Kernel.Documents.Get(documentId);
        var returned = doc.Type.Code == "PURT";
        var row = s.Purchases.Invoices(s.Kernel.Ledger).FirstOrDefault(r => r.DocumentId == documentId);
        if (row is null || doc.Status != PublishingERP.Domain.DocumentStatus.Posted)
            throw new DomainException(Texts.Get("Print.NotPosted"));
        var party = doc.PartnerId is not null ? s.Kernel.Parties.Find(doc.PartnerId) : null;

        List<(string, string)> head =
        [
            (Texts.Get(returned ? "Col.PurchaseReturnNo" : "Col.PurchaseNo"), Iso(doc.Number)),
            (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date))),
            (Texts.Get("Sale.PaymentLabel"), Texts.Get("Purchase.Payment." + row.Payment)),
            (Texts.Get("Purchase.Supplier"), party is null ? Texts.Get("Purchase.NoSupplier") : Names.Of(party) + " (" + Iso(party.Code) + ")")
        ];
        if (returned)
        {
            var ofNumber = doc.References.FirstOrDefault() is { } r ? s.Kernel.Documents.Find(r)?.Number : null;
            if (ofNumber is not null) head.Add((Texts.Get("Purchase.OfInvoice"), Iso(ofNumber)));
        }

        if (party?.TaxNumber is { } tax) head.Add((Texts.Get("Card.Party.TaxNumber"), Iso(tax)));
        var c = doc.Currency;
        var rows = doc.Lines.Select((l, i) => LineRow(s, l, i, c)).ToList();
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get(returned ? "Print.PurchaseReturn" : "Print.Purchase"), doc.Number ?? "", head,
            LineColumns("Col.PurchasePrice"), rows,
            [
                (Texts.Get("Sale.NetTotal"), Money(s, doc.Net)),
                (TaxLabel(doc), Money(s, doc.Tax)),
                (Texts.Format("Print.Total", Iso(c.Code)), Money(s, doc.Total))
            ],
            Words(s.Kernel.Profile, doc.Total, c), [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Storekeeper")], Footer(s, doc), PrintPage.A4);
    }

    /// <summary>A voucher — the one document whose content IS its journal lines.</summary>
    public static PrintDocument Voucher(ErpSession s, string documentId)
    {
        var doc = s.Kernel.Documents.Get(documentId);
        if (doc.JournalEntryNumber is not { } number) throw new DomainException(Texts.Get("Print.NotPosted"));
        var entry = s.Kernel.Ledger.Get(number);
        var type = doc.Type.Code;
        List<(string, string)> head =
        [
            (Texts.Get("Col.VoucherNo"), Iso(doc.Number)),
            (Texts.Get("Col.Date"), Iso(Display.Date(doc.Date)))
        ];
        var parties = entry.Lines.Select(l => l.PartyCode).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (parties.Count == 1)
            head.Add((Texts.Get("Voucher.Party"), PartyLine(s, parties[0])));
        else if (doc.PartnerId is not null)
            // Lines with several parties, or none: the document's own counterparty.
            head.Add((Texts.Get("Voucher.Party"), PartyLine(s, doc.PartnerId)));
        head.Add((Texts.Get("Voucher.Description"), DataText.Of(entry.Description)));
        if (entry.IsCancelled) head.Add((Texts.Get("Col.Status"), Texts.Get("Journal.Cancelled")));
        head.Add((Texts.Get("Col.Entry"), Iso(entry.Number.ToString(CultureInfo.InvariantCulture))));
        var c = s.Currency;
        var rows = entry.Lines.Select(l => (IReadOnlyList<string>)
        [
            Iso(l.AccountCode) + " — " + Names.Of(s.Kernel.Chart.Get(l.AccountCode)),
            l.PartyCode is { } pc ? VoucherText.PartyName(s, pc) : "",
            l.Side == Side.Debit ? Display.Money(l.Amount.Amount, c.Decimals) : "",
            l.Side == Side.Credit ? Display.Money(l.Amount.Amount, c.Decimals) : ""
        ]).ToList();
        return new PrintDocument(Safe(doc.Number ?? doc.Id) + ".pdf", Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Voucher.Type." + type), doc.Number ?? "", head,
            [new PrintColumn(Texts.Get("Col.Account"), 4.0f, false), new PrintColumn(Texts.Get("Col.Party"), 3.0f, false),
             new PrintColumn(Texts.Get("Col.Debit"), 1.6f, true), new PrintColumn(Texts.Get("Col.Credit"), 1.6f, true)],
            rows,
            [(Texts.Format("Print.Amount", Iso(c.Code)), Money(s, entry.TotalDebit))],
            Words(s.Kernel.Profile, entry.TotalDebit, c),
            type == "JV"
                ? [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Manager")]
                : [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Cashier"),
                   Texts.Get(type == "RCV" ? "Print.Sign.Payer" : "Print.Sign.Receiver")],
            Footer(s, doc), PrintPage.A5Landscape);
    }

    // ── accounting reports and statements ──
    /// <summary>
    ///     The period line as a printed report carries it. Public for the exporters, so a workbook
    ///     carries the same line as the page.
    /// </summary>
    public static string Period(DateOnly? from, DateOnly? to)
    {
        return PeriodText(from, to);
    }

    /// <summary>
    ///     A register as a page: its fields, its columns and its rows as the caller computed them,
    ///     with the summary beneath.
    /// </summary>
    public static PrintDocument Report(ErpSession s, string title,
                                       IReadOnlyList<(string, string)> fields, IReadOnlyList<ReportColumn> columns,
                                       IReadOnlyList<string[]> rows, string summary)
    {
        return new PrintDocument(Safe(title) + "-" + Display.Date(s.Today).Replace('/', '-') + ".pdf", Company(s),
            CompanyLine(s.Kernel.Profile), title, "", fields,
            columns.Select(c => new PrintColumn(c.Header, c.PrintWidth, c.IsNumber)).ToList(),
            rows.Select(r => (IReadOnlyList<string>)r.Select((v, i) => columns[i].IsLatin ? Iso(v) : v).ToList())
                .ToList(),
            [], summary, [], Footer(s, null), PrintPage.A4);
    }

    /// <summary>The period line — all periods, or "from–to" with an open end shown as an ellipsis.</summary>
    private static string PeriodText(DateOnly? from, DateOnly? to)
    {
        return from is null && to is null
            ? Texts.Get("Print.AllPeriods")
            : Texts.Format("Print.Period", Iso(from is { } a ? Display.Date(a) : "…"),
                Iso(to is { } b ? Display.Date(b) : "…"));
    }

    // ── financial statements ──

    /// <summary>One engine line as a row — the code, the indented name, the balance the engine computed and no one may recompute.</summary>
    private static IReadOnlyList<string> FinancialRow(ErpSession s, FinancialLine l)
    {
        return [Iso(l.Code), new string('\u2003', l.Depth * 2) + Names.Account(s, l.Code, l.Name), Display.Statement(l.Amount, s.Currency.Decimals)];
    }

    /// <summary>A section's closing line — what the MACHINE computed for it, at the money's own decimals, and no one recomputes it.</summary>
    private static IReadOnlyList<string> TotalRow(ErpSession s, string label, decimal amount)
    {
        return ["", label, Display.Statement(amount, s.Currency.Decimals)];
    }


    /// <summary>The statements' columns — one definition shared by both pages, so the closing lines are the same shape.</summary>
    private static IReadOnlyList<PrintColumn> FinancialColumns()
    {
        return
        [
            new PrintColumn(Texts.Get("Col.Code"), 1.4f, false),
            new PrintColumn(Texts.Get("Col.Account"), 6.0f, false),
            new PrintColumn(Texts.Get("Col.Amount"), 2.0f, true)
        ];
    }

    /// <summary>
    ///     The INCOME STATEMENT on paper.
    /// </summary>
    public static PrintDocument IncomeStatement(ErpSession s, DateOnly? from, DateOnly? to)
    {
        var stmt = s.Queries.IncomeStatement(s.Currency.Code, from, to, s.Kernel.Mapping);
        var rows = new List<IReadOnlyList<string>>
        {
            TotalRow(s, Texts.Get("Final.RevenueSection"), stmt.TotalRevenue)
        };
        rows.AddRange(stmt.Revenue.Select(l => FinancialRow(s, l)));
        if (stmt.HasCogs)
        {
            rows.Add(TotalRow(s, Texts.Get("Final.Cogs"), stmt.Cogs));
            rows.Add(TotalRow(s, Texts.Get(stmt.GrossProfit < 0 ? "Final.GrossLoss" : "Final.GrossProfit"),
                stmt.GrossProfit));
        }

        if (stmt.HasOperatingCosts)
        {
            rows.Add(TotalRow(s, Texts.Get("Final.OperatingCosts"), stmt.TotalOperatingCosts));
            rows.AddRange(stmt.OperatingCosts.Select(l => FinancialRow(s, l)));
            rows.Add(TotalRow(s,
                Texts.Get(stmt.ProfitAfterOperatingCosts < 0 ? "Final.AfterOperatingCostsLoss" : "Final.AfterOperatingCosts"),
                stmt.ProfitAfterOperatingCosts));
        }

        rows.Add(TotalRow(s, Texts.Get(stmt.HasOperatingCosts ? "Final.AdminExpenses" : "Final.ExpensesSection"),
            stmt.OtherExpenses));
        rows.AddRange(stmt.Expenses.Select(l => FinancialRow(s, l)));
        rows.Add(TotalRow(s, Texts.Get(stmt.OperatingProfit < 0 ? "Final.OperatingLoss" : "Final.OperatingProfit"),
            stmt.OperatingProfit));
        return new PrintDocument("income-" + Safe(Display.Date(to ?? s.Today).Replace('/', '-')) + ".pdf",
            Company(s), CompanyLine(s.Kernel.Profile), Texts.Get("Final.IncomeTitle"), "",
            [(Texts.Get("Print.PeriodLabel"), PeriodText(from, to))],
            FinancialColumns(), rows,
            [(Texts.Format(stmt.NetProfit < 0 ? "Final.NetLossOf" : "Final.NetProfitOf", Iso(s.Currency.Code)),
                Display.Statement(stmt.NetProfit, s.Currency.Decimals))],
            Texts.Get("Final.PrintNote"), [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Manager")], Footer(s, null),
            PrintPage.A4);
    }

    /// <summary>The BALANCE SHEET on paper — both sides, with the period's result below the equity.</summary>
    public static PrintDocument BalanceSheet(ErpSession s, DateOnly? asOf)
    {
        var sheet = s.Queries.BalanceSheet(s.Currency.Code, asOf);
        var rows = new List<IReadOnlyList<string>>
        {
            TotalRow(s, Texts.Get("Final.Assets"), sheet.TotalAssets)
        };
        rows.AddRange(sheet.Assets.Select(l => FinancialRow(s, l)));
        rows.Add(TotalRow(s, Texts.Get("Final.Liabilities"), sheet.TotalLiabilities));
        rows.AddRange(sheet.Liabilities.Select(l => FinancialRow(s, l)));
        rows.Add(TotalRow(s, Texts.Get("Final.Equity"), sheet.TotalEquity + sheet.PeriodResult));
        rows.AddRange(sheet.Equity.Select(l => FinancialRow(s, l)));
        rows.Add(["", Texts.Get(sheet.PeriodResult < 0 ? "Final.PeriodLoss" : "Final.PeriodProfit"),
            Display.Statement(sheet.PeriodResult, s.Currency.Decimals)]);
        return new PrintDocument("balance-" + Safe(Display.Date(asOf ?? s.Today).Replace('/', '-')) + ".pdf",
            Company(s), CompanyLine(s.Kernel.Profile), Texts.Get("Final.BalanceSheetTitle"), "",
            [(Texts.Get("Col.Date"), Iso(Display.Date(asOf ?? s.Today)))],
            FinancialColumns(), rows,
            [(Texts.Get("Final.Assets"), Display.Money(sheet.TotalAssets, s.Currency.Decimals)),
             (Texts.Get("Final.TotalEquityAndLiabilities"), Display.Money(sheet.TotalEquityAndLiabilities, s.Currency.Decimals))],
            sheet.IsBalanced ? null : Texts.Format("Final.Unbalanced", Display.Money(sheet.TotalAssets - sheet.TotalEquityAndLiabilities, s.Currency.Decimals)),
            [Texts.Get("Print.Sign.Accountant"), Texts.Get("Print.Sign.Manager")], Footer(s, null), PrintPage.A4);
    }

    /// <summary>A party's account statement.</summary>
    public static PrintDocument Statement(ErpSession s, string partyCode, DateOnly? from, DateOnly? to)
    {
        var party = s.Kernel.Parties.Get(partyCode);
        var c = s.Currency;
        var stmt = s.Queries.PartyStatement(partyCode, c.Code, from, to);
        var period = PeriodText(from, to);
        var rows = stmt.Rows.Select(r => (IReadOnlyList<string>)
        [
            Iso(Display.Date(r.Date)), Iso(r.DocumentNumber ?? ""), DataText.Of(r.Description),
            Display.Money(r.Debit, c.Decimals), Display.Money(r.Credit, c.Decimals),
            VoucherText.Side(r.Balance, c.Decimals)
        ]).ToList();
        return new PrintDocument(Safe(party.Code) + "-" + Display.Date(s.Today).Replace('/', '-') + ".pdf",
            Company(s), CompanyLine(s.Kernel.Profile),
            Texts.Get("Statement.Title.All"), party.Code,
            [(Texts.Get("Voucher.Party"), PartyLine(s, party.Code)), (Texts.Get("Print.PeriodLabel"), period), (Texts.Get("Print.Opening"), VoucherText.Side(stmt.Opening, c.Decimals))],
            [new PrintColumn(Texts.Get("Col.Date"), 1.3f, false), new PrintColumn(Texts.Get("Col.Document"), 2.6f, false),
             new PrintColumn(Texts.Get("Col.Description"), 3.0f, false), new PrintColumn(Texts.Get("Col.Debit"), 1.4f, true),
             new PrintColumn(Texts.Get("Col.Credit"), 1.4f, true), new PrintColumn(Texts.Get("Col.Balance"), 1.8f, true)],
            rows,
            [(Texts.Get("Col.Debit"), VoucherText.Total(stmt.TotalDebit, c.Decimals)),
             (Texts.Get("Col.Credit"), VoucherText.Total(stmt.TotalCredit, c.Decimals)),
             (Texts.Get("Print.Closing"), VoucherText.Side(stmt.Closing, c.Decimals))],
            Texts.Get("Print.StatementNote"), [Texts.Get("Print.Sign.Accountant")], Footer(s, null), PrintPage.A4);
    }
}
