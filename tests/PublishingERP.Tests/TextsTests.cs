/*
 * Checks the UI text catalogue against the code that reads it. SourceKeys scans the Desktop and
 * Presentation sources with regexes and with Arguments, a bracket-aware argument splitter, to
 * collect literal keys and, for Format calls, how many arguments each call passes. ComposedKeys
 * rebuilds the keys the code assembles at run time from catalogues, enums and fixed lists. The
 * first two facts require every collected key to have an Arabic and an English text, and require
 * each format text's placeholders to be exactly 0..n-1 for n arguments. The remaining tests switch
 * the global language with Texts.Use and check titles and amounts in words.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>
/// The UI strings: every key the code reads has a text in Arabic (the neutral set) and in English (the en
/// satellite), each Format text takes exactly its callers' arguments, and amounts read out in words.
/// </summary>
public class TextsTests
{
    static readonly string[] Languages = [Texts.Arabic, Texts.English];
    /// <summary>
    /// Group 1 matches qualified calls such as Texts.Format( and group 2 matches bare Get(, Format(
    /// or Col(. The lookbehind rejects a bare name that follows a word character or a dot, so
    /// neither x.Get( nor TryGet( counts. Each match ends just past the opening parenthesis.
    /// </summary>
    static readonly Regex CallStart = new(@"(?:\bTexts\.(Get|Format|In|Has|HasOwn)|(?<![\w.])(Get|Format|Col))\(");
    /// <summary>
    /// Matches only a quoted, dotted key that starts with a capital, such as "Cmd.SalesInvoice". A
    /// single word such as "Cmd" is not taken as a key.
    /// </summary>
    static readonly Regex KeyLiteral = new("\"([A-Z][A-Za-z0-9]*(?:\\.[A-Za-z0-9]+)+)\"");
    static readonly Regex ReportId = new(@": base\(s, ""(\w+)""");
    /// <summary>
    /// Counts only bare {n} placeholders. A placeholder with a format or an alignment, such as
    /// {0:N2}, does not match.
    /// </summary>
    static readonly Regex Placeholder = new(@"\{(\d+)\}");

    /// <summary>Format keys reached through a helper, with the number of arguments the helper passes.</summary>
    static readonly Dictionary<string, int> HelperFormats = new()
    {
        ["OpeningStock.Xlsx.UnknownItem"] = 1, ["OpeningStock.Xlsx.UnknownLocation"] = 1, ["OpeningStock.Xlsx.BadQuantity"] = 1,
        ["OpeningStock.Xlsx.BadValue"] = 1, ["OpeningStock.Xlsx.Duplicate"] = 2, ["Entry.EditSent"] = 1, ["Entry.CancelSent"] = 1,
        ["Periods.Closed"] = 1, ["Periods.Reopened"] = 1, ["Rep.Sum.CustomerBalances"] = 3, ["Rep.Sum.SupplierBalances"] = 3,
        ["Rep.Vat.Sales"] = 1, ["Rep.Vat.Purchases"] = 1,
    };

    /// <summary>
    /// The literal keys of Texts calls and report columns in the presentation and desktop sources, and for each Format
    /// key the number of arguments passed with it.
    /// </summary>
    static (HashSet<string> Keys, Dictionary<string, int> Formats) SourceKeys()
    {
        // Climbs from the test output folder until it reaches the folder that holds the solution
        // file. If no ancestor holds that file, Parent becomes null at the filesystem root and the
        // climb throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "PublishingERP.sln"))) root = root.Parent!;
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Seeded from HelperFormats so that keys reached through helpers keep their counts. A
        // direct Format call found in the sources overwrites the seeded entry for its key.
        var formats = new Dictionary<string, int>(HelperFormats);
        foreach (var file in new[] { "PublishingERP.Desktop", "PublishingERP.Presentation" }
                     .SelectMany(d => Directory.EnumerateFiles(Path.Combine(root.FullName, d), "*.cs", SearchOption.AllDirectories)))
        {
            var src = File.ReadAllText(file);
            bool bare = src.Contains("using static PublishingERP.Presentation.Texts;");
            foreach (Match m in ReportId.Matches(src)) { keys.Add("Cmd." + m.Groups[1].Value); keys.Add("Rep." + m.Groups[1].Value); }
            foreach (Match m in CallStart.Matches(src))
            {
                // Exactly one of the two alternatives matched, so whichever group succeeded names
                // the method.
                var method = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (!m.Groups[1].Success && method != "Col" && !bare) continue;
                // m.Index + m.Length is the first character after the call's opening parenthesis.
                var args = Arguments(src, m.Index + m.Length);
                if (args.Count == 0) continue;
                // In and HasOwn take the language first, so for Texts.In(lang, "Rep.X") the key is
                // args[1]. Any other call reads its key from args[0].
                var keyArg = method is "In" or "HasOwn" && args.Count > 1 ? args[1] : args[0];
                // An interpolated key is built at run time, so ComposedKeys has to cover it
                // instead.
                if (keyArg.TrimStart().StartsWith('$')) continue;
                // Every literal in the key argument counts, so cond ? "A.B" : "C.D" records both
                // keys.
                foreach (Match k in KeyLiteral.Matches(keyArg))
                {
                    keys.Add(k.Groups[1].Value);
                    // A single collection-expression argument is counted element by element. Its
                    // body is split again with a closing ")" appended so that Arguments stops
                    // there, and Format("K", [x, y]) gives 2. Otherwise the count is the arguments
                    // after the key, and Format("K", a, b, c) gives 3.
                    if (method == "Format")
                        formats[k.Groups[1].Value] = args.Count == 2 && args[1].Trim() is ['[', .., ']'] list
                            ? Arguments(list[1..^1] + ")", 0).Count : args.Count - 1;
                }
            }
        }
        return (keys, formats);
    }

    /// <summary>The top-level arguments of a call whose opening parenthesis ends just before start.</summary>
    static List<string> Arguments(string src, int start)
    {
        // Arguments keep their surrounding whitespace, so callers trim them before testing their
        // shape.
        var args = new List<string>();
        // depth counts the brackets opened inside the current argument, and from marks where that
        // argument starts.
        int depth = 0, from = start;
        for (int i = start; i < src.Length; i++)
        {
            char c = src[i];
            // Skips string and char literals so that commas and brackets inside them are ignored.
            // A backslash skips the next character, which keeps \" from ending the literal.
            if (c == '"') { for (i++; i < src.Length && src[i] != '"'; i++) if (src[i] == '\\') i++; }
            else if (c == '\'') { for (i++; i < src.Length && src[i] != '\''; i++) if (src[i] == '\\') i++; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) { if (i > from || args.Count > 0) args.Add(src[from..i]); return args; }
            else if (c == ',' && depth == 0) { args.Add(src[from..i]); from = i + 1; }
        }
        // Reached only when the text ends before the call closes. The argument still being read at
        // that point is dropped.
        return args;
    }

    /// <summary>The keys the code composes at run time, built from the catalogues and enums the way the code builds them.</summary>
    static IEnumerable<string> ComposedKeys()
    {
        // Each tab of the main and warehouse catalogues, plus the extra-reports tab, yields a Tab.
        // key, and its groups and commands yield Grp. and Cmd. keys.
        foreach (var tab in CommandCatalog.Tabs.Concat(CommandCatalog.WarehouseTabs).Append(CommandCatalog.MoreReports))
        {
            yield return "Tab." + tab.Id;
            foreach (var g in tab.Groups) { yield return "Grp." + g.Id; foreach (var c in g.Commands) yield return "Cmd." + c.Id; }
        }
        foreach (var s in ReportCatalog.Sections)
        {
            yield return "Cmd." + ReportCatalog.SectionCommand(s.Id);
            foreach (var r in s.Reports) { yield return "Cmd." + r.Id; yield return "Rep." + r.Id; }
        }
        // Each of these documents needs both an Add. text and a Cmd. text.
        foreach (var c in new[] { "JournalVoucher", "SalesInvoice", "PurchaseInvoice", "Quotation", "ReceiptVoucher", "PaymentVoucher", "ExpenseInvoice", "AccountCard" })
        { yield return "Add." + c; yield return "Cmd." + c; }
        foreach (var p in CountryPacks.All) yield return "Country." + p.Code;
        foreach (var c in CountryPacks.Currencies) yield return "Currency." + c.Code + ".Name";
        foreach (var t in Enum.GetValues<AccountType>()) yield return "AccountType." + t;
        // Five roles times four prefixes give twenty keys.
        foreach (var r in new[] { PartyRoles.Customer, PartyRoles.Supplier, PartyRoles.Distributor, PartyRoles.Author, PartyRoles.Printer })
            foreach (var prefix in new[] { "Role.", "Card.Party.List.", "Card.Party.New.", "Statement.Title." }) yield return prefix + r;
        yield return "Statement.Title.All";
        foreach (var p in Enum.GetValues<SalePayment>()) { yield return "Sale.Payment." + p; yield return "Return.Refund." + p; yield return "Print.Invoice." + p; }
        foreach (var p in Enum.GetValues<PurchasePayment>()) { yield return "Purchase.Payment." + p; yield return "Purchase.Refund." + p; }
        foreach (var k in Enum.GetValues<VoucherKind>())
            foreach (var prefix in new[] { "Voucher.Title.", "Voucher.Treasury.", "Voucher.Counter.", "Voucher.List." }) yield return prefix + k;
        foreach (var k in Enum.GetValues<AuthorContractKind>()) yield return "Card.Contract.Kind." + k;
        foreach (var s in Enum.GetValues<IssueState>()) yield return "WhIssue.State." + s;
        foreach (var p in Permissions.Each) yield return "Perm." + p;
        foreach (var k in Enum.GetValues<StockItemKind>()) yield return "ItemKind." + k;
        foreach (var p in Enum.GetValues<HomePeriod>())
            foreach (var prefix in new[] { "Web.Period.", "Web.TopBooks.", "Web.Kpi.Sales.", "Web.Kpi.Compare." }) yield return prefix + p;
        // Reads the value of every public static field of AuditActions by reflection, so a new
        // audit action needs its Rep.Audit. text.
        foreach (var f in typeof(AuditActions).GetFields(BindingFlags.Public | BindingFlags.Static)) yield return "Rep.Audit." + f.GetValue(null);
        foreach (var c in new[] { TaxReports.Standard, TaxReports.ZeroRated, TaxReports.Exempt, TaxReports.OutOfScope, TaxReports.Uncategorized, TaxReports.Returns })
            yield return "Rep.Vat.Cat." + c;
        foreach (var k in CashFlowReports.OperatingOrder.Append(CashFlowReports.Equity)) yield return "Rep.Cash." + k;
        foreach (var t in TradeReports.SummaryTypes) yield return "Rep.Day." + t;
        foreach (var t in new[] { EditionCostQueries.ServiceInvoiceType, EditionCostQueries.ReceiptType }) yield return "Pub.CostKind." + t;
        foreach (var t in new[] { "RCV", "PAY", "JV", "OPN" }) yield return "Voucher.Type." + t;
        foreach (var f in PrintStyle.Fonts) yield return "PrintSetup.Font." + f;
        // Each space-separated list expands into one key per word, so "right center left none"
        // gives PrintSetup.Logo.right through PrintSetup.Logo.none.
        foreach (var (prefix, values) in new[] { ("PrintSetup.Template.", "classic modern minimal"), ("PrintSetup.Logo.", "right center left none"),
                     ("PrintSetup.Size.", "small medium large"), ("PrintSetup.FontSize.", "small normal large"),
                     ("PrintSetup.Lines.", "horizontal grid none"), ("PrintSetup.Margins.", "narrow normal wide") })
            foreach (var v in values.Split(' ')) yield return prefix + v;
        // Months run from 1 to 12 under two prefixes, and week days run from 0 to 6.
        for (int i = 1; i <= 12; i++) { yield return "Month." + i; yield return "Web.Month." + i; }
        for (int i = 0; i < 7; i++) yield return "Web.Day." + i;
        for (int i = 1; i <= 6; i++) yield return $"OpeningStock.Xlsx.Note{i}";
        yield return "List.Separator";
    }

    [Fact]
    public void Every_key_the_code_reads_has_a_text_in_both_languages()
    {
        // Merges the source, composed and format keys. Distinct keeps each gap from being reported
        // more than once per language.
        var keys = SourceKeys().Keys.Concat(ComposedKeys()).Concat(FormatKeys().Select(f => f.Key)).Distinct().ToList();
        // Each gap carries its language prefix, so the failure message lists lines such as "en
        // Key".
        var missing = keys.Where(k => !Texts.Has(k)).Select(k => "ar " + k)
            .Concat(keys.Where(k => !Texts.HasOwn(Texts.English, k)).Select(k => "en " + k)).ToList();
        Assert.True(missing.Count == 0, string.Join("\n", missing));
    }

    /// <summary>
    /// Adds the enum-built format keys that reach Format indirectly, each taking one argument.
    /// </summary>
    static IEnumerable<KeyValuePair<string, int>> FormatKeys() => SourceKeys().Formats
        .Concat(Enum.GetValues<AccountUseKind>().Select(k => KeyValuePair.Create("Card.Account.Use." + k, 1)))
        .Concat(Enum.GetValues<PrePublicationCostPolicy>().Select(p => KeyValuePair.Create("Pub.Policy." + p, 1)));

    [Fact]
    public void Each_format_text_takes_exactly_its_callers_arguments()
    {
        var wrong = new List<string>();
        foreach (var (key, count) in FormatKeys())
            foreach (var lang in Languages)
            {
                var text = Texts.In(lang, key);
                // Repeated indices are allowed. With a count of 2, a text using {0}, {1} and {0}
                // passes, while a text using {0} and {2} fails.
                var used = Placeholder.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).Distinct().Order();
                if (!used.SequenceEqual(Enumerable.Range(0, count))) { wrong.Add($"{lang} {key}: {count} args, text \"{text}\""); continue; }
                // Formats the text with dummy strings so that malformed braces throw a
                // FormatException and fail the test.
                string.Format(text, Enumerable.Repeat<object>("x", count).ToArray());
            }
        Assert.True(wrong.Count == 0, string.Join("\n", wrong));
    }

    [Fact]
    public void A_page_opened_in_English_shows_English_titles()
    {
        // The English setting holds for the whole method through the using scope.
        using var _ = Texts.Use(Texts.English);
        var titles = CommandCatalog.Tabs.SelectMany(t => t.Groups.SelectMany(g => g.Commands.Select(c => c.Title)).Append(t.Title)).ToList();
        // A title fails if it starts with the ⟦ bracket or has any character in the Arabic block
        // U+0600–U+06FF.
        Assert.DoesNotContain(titles, t => t.StartsWith('⟦') || t.Any(ch => ch is >= '\u0600' and <= '\u06FF'));
        Assert.Equal("Sales invoice", Texts.Get("Cmd.SalesInvoice"));
        // A nested Use switches to Arabic for this single assertion only.
        using (Texts.Use(Texts.Arabic)) Assert.Equal("فاتورة مبيعات", Texts.Get("Cmd.SalesInvoice"));
    }

    /// <summary>
    /// The cases cover Arabic dual, plural and agreement forms, a minor-unit fraction, and
    /// currencies with two and three decimals.
    /// </summary>
    [Theory]
    [InlineData("ar", "1250.50", "EGP", 2, "ألف ومئتان وخمسون جنيهًا مصريًا وخمسون قرشًا")]
    [InlineData("ar", "2", "SAR", 2, "ريالان سعوديان")]
    [InlineData("ar", "1000000", "KWD", 3, "مليون دينار كويتي")]
    [InlineData("ar", "21", "LBP", 2, "إحدى وعشرون ليرةً لبنانيةً")]
    [InlineData("ar", "2000", "SAR", 2, "ألفا ريال سعودي")]
    [InlineData("ar", "13", "SAR", 2, "ثلاثة عشر ريالًا سعوديًا")]
    [InlineData("en", "1250.50", "EGP", 2, "one thousand two hundred fifty Egyptian pounds and fifty piastres")]
    [InlineData("en", "2", "SAR", 2, "two Saudi riyals")]
    [InlineData("en", "1000000", "KWD", 3, "one million Kuwaiti dinars")]
    public void Amounts_read_out_in_words(string language, string amount, string code, int decimals, string words)
    {
        using var _ = Texts.Use(language);
        // The amount is parsed with the invariant culture, so "1250.50" means the same value on
        // any machine.
        Assert.Equal(words, AmountInWords.Of(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture), new Currency(code, decimals)));
    }

    [Fact]
    public void Every_offered_currency_is_written_in_words_in_both_languages()
    {
        // Every offered currency is written out in both languages for small, teen, fractional and
        // multi-million amounts.
        foreach (var lang in Languages)
        {
            using var _ = Texts.Use(lang);
            foreach (var c in CountryPacks.Currencies)
                foreach (var amount in new[] { 1m, 2m, 7m, 15m, 101.01m, 2_003_011.5m })
                {
                    var words = AmountInWords.Of(amount, c);
                    // A result fails if it contains the ⟦ bracket or the raw currency code.
                    Assert.False(words.Contains('⟦') || words.Contains(c.Code), $"{lang} {c.Code} {amount}: {words}");
                }
        }
    }
}
