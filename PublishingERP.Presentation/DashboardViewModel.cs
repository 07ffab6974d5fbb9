/*
 * Builds the dashboard's display state from the session. The constructor turns each navigation
 * command into a call to the optional open callback with a fixed page key, computes the greeting
 * and date line, then calls Load. Load makes one HomeData.Dashboard call for the current period
 * and derives the KPI tiles, chart bar heights, aging SVG paths, latest invoices and top books,
 * but only when the user may view reports. Each period command writes the shared _period field and
 * reruns Load, which then raises change notifications for every derived property. Arc converts
 * fractions of a turn into SVG path text.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One period choice: its label, whether it is the current period, and the command that switches to
/// it.
/// </summary>
public sealed record DashboardPeriod(string Text, bool Selected, RelayCommand Pick);

/// <summary>
/// لوحة المعلومات — نطاقات الفترة ولوحاتها، رسم الإيرادات المُحسوب سلفًا
/// (إحداثيا الأعمدة والأقسام الدائرية)، قائمة الفواتير الأحدث، والأكثر مبيعًا.
/// </summary>
public sealed class DashboardViewModel : PageViewModel
{
    /// <summary>
    /// ChartHeight is the bar height at the peak value; Ring is the aging circle's radius and
    /// Center its x and y, so the circle spans 14 to 106.
    /// </summary>
    private const double ChartHeight = 150, Ring = 46, Center = 60;   // مقياسا العمودي والدائري

    private readonly ErpSession _s;
    /// <summary>
    /// Starts at Month and changes only through the period commands built in Load.
    /// </summary>
    private HomePeriod _period = HomePeriod.Month;

    /// <summary>
    /// When open is null, every navigation command does nothing.
    /// </summary>
    public DashboardViewModel(ErpSession s, Action<string?>? open = null)
    {
        _s = s;
        OpenSalesByMonth = new RelayCommand(() => open?.Invoke("SalesByMonth"));
        OpenAging = new RelayCommand(() => open?.Invoke("Aging"));
        OpenInvoices = new RelayCommand(() => open?.Invoke("InvoiceRegister"));
        OpenTopTitles = new RelayCommand(() => open?.Invoke("TopTitles"));
        NewSale = new RelayCommand(() => open?.Invoke("SalesInvoice"));
        NewReceipt = new RelayCommand(() => open?.Invoke("ReceiptVoucher"));
        OpenStatement = new RelayCommand(() => open?.Invoke("PartyStatement"));
        HasReports = s.Can(Permission.ViewReports);

        // Takes the first word of the display name; this is empty when there is no user or the
        // name is blank.
        var first = (s.CurrentUser?.DisplayName ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        var hour = s.Clock.UtcNow.ToLocalTime().Hour;
        // Local hours 4 through 11 use the morning text; every other hour, including midnight to
        // 3, uses the evening text.
        Greeting = Texts.Format(hour is >= 4 and < 12 ? "Web.Greet.Morning" : "Web.Greet.Evening", first);
        var d = s.Today;
        // The weekday key uses the numeric DayOfWeek, so Sunday is "Web.Day.0".
        DateLine = Texts.Format("Web.Today", s.Kernel.CompanyName,
            $"{Texts.Get("Web.Day." + (int)d.DayOfWeek)} {d.Day} {Texts.Get("Web.Month." + d.Month)} {d.Year}");
        Load();
    }

    public string Greeting { get; }
    public string DateLine { get; }
    public bool HasReports { get; }
    public bool NoReports => !HasReports;
    public string NoReportsText => Texts.Get("Home.NoReports");

    public IReadOnlyList<DashboardPeriod> Periods { get; private set; } = [];
    public IReadOnlyList<HomeTile> Tiles { get; private set; } = [];
    public bool HasChart { get; private set; }
    public bool NoChart => !HasChart;
    public string ChartTitle => Texts.Get("Cmd.SalesByMonth");
    /// <summary>
    /// The Year period gets its own subtitle; all other periods share the six-month one.
    /// </summary>
    public string ChartSubtitle => Texts.Get(_period == HomePeriod.Year ? "Web.Chart.Year" : "Web.Chart.Six");
    public IReadOnlyList<DashboardBar> Bars { get; private set; } = [];
    public IReadOnlyList<DashboardSlice> Slices { get; private set; } = [];
    public string AgingTotal { get; private set; } = "0";
    public bool AgingEmpty { get; private set; }
    public IReadOnlyList<DashboardInvoice> Invoices { get; private set; } = [];
    public bool NoInvoices => Invoices.Count == 0;
    public IReadOnlyList<DashboardBook> Books { get; private set; } = [];
    public bool NoBooks => Books.Count == 0;
    /// <summary>
    /// The key is built from the enum name, for example "Web.TopBooks.Quarter".
    /// </summary>
    public string BooksTitle => Texts.Get("Web.TopBooks." + _period);
    public bool Balanced { get; private set; } = true;
    public string BalanceText { get; private set; } = "";

    public RelayCommand OpenSalesByMonth { get; }
    public RelayCommand OpenAging { get; }
    public RelayCommand OpenInvoices { get; }
    public RelayCommand OpenTopTitles { get; }
    public RelayCommand NewSale { get; }
    public RelayCommand NewReceipt { get; }
    public RelayCommand OpenStatement { get; }

    /// <summary>
    /// Zero is formatted directly with the invariant N pattern, giving "0.00" for two decimals, and
    /// does not go through Display.Money. Passing decimals as 0 gives the whole-number amounts used
    /// in the tile sub-texts.
    /// </summary>
    private string Money(decimal v, int? decimals = null) =>
        v == 0 ? 0M.ToString("N" + (decimals ?? _s.Currency.Decimals), System.Globalization.CultureInfo.InvariantCulture)
               : Display.Money(v, decimals ?? _s.Currency.Decimals);

    private void Load()
    {
        // Rebuilt on every Load so that Selected follows _period; each command captures its own p.
        Periods = new[] { HomePeriod.Today, HomePeriod.Month, HomePeriod.Quarter, HomePeriod.Year }
            .Select(p => new DashboardPeriod(Texts.Get("Web.Period." + p), p == _period, new RelayCommand(() => { _period = p; Load(); }))).ToList();

        // Without report permission, the report properties keep their initial defaults, but they
        // are still raised below.
        if (HasReports)
        {
            var d = HomeData.Dashboard(_s, _s.Today, _period);
            var cur = _s.Currency.Code;
            // For example, a change of -12.4 gives "▼ 12%", and null gives "—".
            var change = d.SalesChange is decimal pct ? (pct >= 0 ? "▲ " : "▼ ") + Math.Abs(pct).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—";

            Tiles =
            [
                new(Texts.Get("Web.Kpi.Sales." + _period), Money(d.Sales), cur, change,
                    d.SalesChange is decimal ch ? (ch >= 0 ? "up" : "down") : "muted",
                    Texts.Get("Web.Kpi.Compare." + _period), "Icon.Sales", "blue"),
                new(Texts.Get("Home.Cash"), Money(d.Cash + d.Bank), cur,
                    Texts.Format("Web.Kpi.CashSplit", Money(d.Cash, 0), Money(d.Bank, 0)), "muted",
                    Texts.Get("Web.Kpi.Now"), "Icon.Cash", "green"),
                new(Texts.Get("Home.Receivables"), Money(d.Receivables), cur,
                    d.Overdue > 0 ? Texts.Format("Web.Kpi.Overdue", Money(d.Overdue, 0)) : Texts.Get("Web.Kpi.NoOverdue"),
                    d.Overdue > 0 ? "down" : "up", Texts.Get("Web.Kpi.ByDue"), "Icon.Customers", "gold"),
                new(Texts.Get("Home.Stock"), Money(d.Stock), cur, Texts.Format("Web.Kpi.Consignment", Money(d.Consignment, 0)),
                    "muted", Texts.Get("Web.Kpi.AtCost"), "Icon.Stock", "violet"),
            ];

            // الرسم — المقياس تلقائي حسب الذروة، والعمودان متجاوران لكل شهر
            var max = d.Months.Select(m => Math.Max(m.Direct, m.Distributors)).DefaultIfEmpty(0).Max();
            // When max is 0, the chart is hidden and every height stays 0, which avoids dividing
            // by zero. For example, with a peak of 600, Direct 300 gives 75 and 150 gives 37.5.
            HasChart = max > 0;
            Bars = d.Months.Select(m => new DashboardBar(
                Texts.Get("Web.Month." + m.Month),
                max == 0 ? 0 : (double)(m.Direct / max) * ChartHeight,
                max == 0 ? 0 : (double)(m.Distributors / max) * ChartHeight,
                $"{Texts.Get("Rep.Col.Direct")} {Money(m.Direct)} · {Texts.Get("Rep.Col.Distributors")} {Money(m.Distributors)}")).ToList();

            // الأعمار — أقسام قرص القطع بإحداثيات SVG المُحسوبة
            var ag = d.Aging;
            // A null aging result gives no slices and a total of 0. Otherwise the buckets are laid
            // out clockwise from the top in this fixed order.
            var data = ag is null ? Array.Empty<(decimal, string, string)>() : new[] { (ag.Current, "#1E9E6A", "Aging.Current"), (ag.Days30, "#E0A458", "Aging.Days30"),
                (ag.Days60, "#3567D6", "Aging.Days60"), (ag.Days90, "#7B5BD6", "Aging.Days90"), (ag.Older, "#D14B4B", "Aging.Older") };
            var total = data.Sum(x => x.Item1);
            AgingTotal = Money(total, 0);
            AgingEmpty = total <= 0;
            decimal start = 0;
            Slices = data.Select(x =>
            {
                // start is a running sum shared with the lambda, and ToList runs the lambda once
                // in order. A bucket that is zero or negative gets an empty path and does not
                // advance start. For example, with Current 50 and Days30 50, the arcs are 0–0.5
                // and 0.5–1.
                var path = total <= 0 || x.Item1 <= 0 ? "" : Arc((double)(start / total), (double)((start + x.Item1) / total));
                start += Math.Max(0, x.Item1);
                return new DashboardSlice(Texts.Get(x.Item3), Money(x.Item1), x.Item2, path, x.Item3.StartsWith("Aging.Days", StringComparison.Ordinal));
            }).ToList();

            // الفواتير الأحدث
            Invoices = d.Latest.Select(i => new DashboardInvoice(i.Number, i.Customer, Display.Date(i.Date), Money(i.Total),
                i.State == InvoiceState.Paid ? Texts.Get("Web.State.Paid") : i.State == InvoiceState.Credit ? Texts.Get("Web.State.Credit")
                    : i.State == InvoiceState.Partial ? Texts.Get("Web.State.Partial") : Texts.Format("Web.State.Late", i.LateDays),
                i.State == InvoiceState.Paid ? "up" : i.State == InvoiceState.Credit ? "wait" : i.State == InvoiceState.Partial ? "blue" : "down")).ToList();

            // الأكثر مبيعًا
            Books = d.TopBooks.Select(b => new DashboardBook(b.Name, b.Author ?? "", Display.AsQuantity(b.Quantity) + " " + Texts.Get("Web.Copies"), (double)b.Share)).ToList();

            Balanced = d.Balanced;
            BalanceText = d.BalanceText;
        }

        // These strings must match the property names exactly. They are raised even when no report
        // data was loaded.
        foreach (var p in new[] { "Periods", "Tiles", "Bars", "HasChart", "NoChart", "ChartSubtitle", "Slices", "AgingTotal", "AgingEmpty", "Invoices", "NoInvoices", "Books", "NoBooks", "BooksTitle", "Balanced", "BalanceText" })
            Raise(p);
    }

    /// <summary>مسار قطاع دائري بزاوية نسبتَين (0–1) على قرص الأعمار (M ثم قوس).</summary>
    private static string Arc(double from, double to)
    {
        // Formats invariantly with up to three decimals, for example 14.0000 becomes "14".
        static string N(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // An SVG arc whose start and end are the same point draws nothing, so a lone full slice is
        // drawn as two half arcs, the second stopping just short of 1.
        if (to - from >= 0.9999)                       // دائرة كاملة للشريحة الوحيدة — مسار ينغلق بقوسين
            return Arc(0, 0.5) + " " + Arc(0.5, 0.99999);
        // Fraction 0 is the top (60,14) and 0.25 is the right (106,60), so the fractions advance
        // clockwise on screen, where y grows downward.
        static (double x, double y) Pt(double f) => (Center + Ring * Math.Sin(2 * Math.PI * f), Center - Ring * Math.Cos(2 * Math.PI * f));
        var (x1, y1) = Pt(from);
        var (x2, y2) = Pt(to);
        // The large-arc flag is set when the span is over half a turn; the sweep flag that follows
        // is fixed at 1 for the clockwise direction.
        var large = to - from > 0.5 ? 1 : 0;
        return $"M {N(x1)},{N(y1)} A {N(Ring)},{N(Ring)} 0 {large} 1 {N(x2)},{N(y2)}";
    }
}
