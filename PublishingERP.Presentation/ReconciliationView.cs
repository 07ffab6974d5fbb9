/*
 * Reconciles a bank statement file against the ledger of one Cash or Bank account and shows the
 * result. The account choices come from the session's treasury accounts, and the tolerance starts
 * at BankReconciliation.DefaultToleranceDays. Browse asks the shell for a path through PickFile
 * and then runs, while Match runs with the path already typed, and both go through Attempt. Run
 * checks the path and reads the file. Load checks the account and the tolerance, parses the lines
 * with BankStatementReader and calls BankReconciliation.Reconcile with optional date bounds. Show
 * turns the report into rows, a count summary and a balance line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One line on screen — kept apart from <see cref="ReconciliationRow"/> so a row is already display text.</summary>
public sealed record ReconciliationRowView(
    string Date,
    string Reference,
    string Description,
    string In,
    string Out,
    string Entry,
    string Status,
    bool IsMatched);

/// <summary>Pairs a bank statement with the ledger record of its Cash or Bank account.</summary>
public sealed class BankReconciliationViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _account;
    private string _path = "";
    private string _from = "";
    private string _to = "";
    private string _tolerance = "";
    private string _summary = "";
    private string _balances = "";
    private IReadOnlyList<ReconciliationRowView> _rows = [];

    public BankReconciliationViewModel(ErpSession session)
    {
        _s = session;
        Accounts = session.ExpenseInvoices.TreasuryAccounts()
            .Select(a => new Choice<string>(a.Code, $"{a.Code} — {Names.Of(a)}")).ToList();
        // This is null when there are no treasury accounts, and Load then throws
        // Bank.AccountRequired.
        _account = Accounts.FirstOrDefault()?.Value;
        _tolerance = BankReconciliation.DefaultToleranceDays.ToString(
            System.Globalization.CultureInfo.InvariantCulture);
        Browse = new RelayCommand(
            () => Attempt(() =>
            {
                // A PickFile that is unset also yields null here, so it is handled like a
                // cancelled dialog.
                string? picked = PickFile?.Invoke();
                if (picked is null) return;   // cancelled
                StatementPath = picked;
                Run();
            }));
        Match = new RelayCommand(() => Attempt(Run));
    }

    /// <summary>The shell's file open dialog. Null = cancelled.</summary>
    public Func<string?>? PickFile { get; set; }

    public IReadOnlyList<Choice<string>> Accounts { get; }
    public RelayCommand Browse { get; }
    public RelayCommand Match { get; }
    public string Hint => Texts.Get("Bank.Hint");
    public string FormatHint => Texts.Get("Bank.FormatHint");

    public string AccountCode { get => _account; set => Set(ref _account, value); }
    public string StatementPath { get => _path; set => Set(ref _path, value ?? ""); }
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }
    public string ToleranceText { get => _tolerance; set => Set(ref _tolerance, value ?? ""); }

    public IReadOnlyList<ReconciliationRowView> Rows { get => _rows; private set => Set(ref _rows, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string Balances { get => _balances; private set => Set(ref _balances, value); }

    /// <summary>Reads the chosen file and reconciles it. Throws on a missing file or unreadable format.</summary>
    private void Run()
    {
        string path = StatementPath.Trim();
        if (path.Length == 0)
            throw new DomainException(Texts.Get("Bank.PathRequired"));
        // The file is checked first so a wrong path gives a message with the path instead of an
        // I/O exception.
        if (!File.Exists(path))
            throw new DomainException(Texts.Format("Bank.FileMissing", path));
        Load(File.ReadAllText(path));
    }

    private void Load(string text)
    {
        string account = AccountCode ?? throw new DomainException(Texts.Get("Bank.AccountRequired"));

        // The tolerance must be a whole number of days, zero or more, after Western digit
        // conversion, so "3" passes and "-1" or "abc" are rejected.
        if (!int.TryParse(Display.Western(ToleranceText).Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int days) || days < 0)
            throw new DomainException(Texts.Get("Bank.ToleranceInvalid"));

        IReadOnlyList<BankStatementLine> lines = BankStatementReader.Read(text);
        // The date bounds are optional, and the session currency code goes to Reconcile with the
        // ledger and account.
        Show(BankReconciliation.Reconcile(_s.Kernel.Ledger, account, _s.Currency.Code,
            lines, VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText), days));
    }

    private void Show(ReconciliationReport report)
    {
        int decimals = _s.Currency.Decimals;
        Rows = [.. report.Rows.Select(r => new ReconciliationRowView(
            Display.Date(r.Date),
            Display.Isolate(r.InLedger && !r.InStatement ? r.DocumentNumber ?? ""
                : r.Reference),
            DataText.Of(r.Description),
            Display.Money(Math.Max(r.Amount, 0m), decimals),
            Display.Money(Math.Max(-r.Amount, 0m), decimals),
            r.EntryNumber is { } entry ? Display.Isolate(entry.ToString(
                System.Globalization.CultureInfo.InvariantCulture)) : "",
            Texts.Get(r.IsMatched ? "Bank.Status.Matched"
                : r.InStatement ? "Bank.Status.StatementOnly" : "Bank.Status.LedgerOnly"),
            r.IsMatched))];
        Summary = Texts.Format("Bank.Summary", report.Rows.Count, report.Matched.Count(),
            report.OnlyInStatement.Count(), report.OnlyInLedger.Count());
        static string Amount(decimal v, int d) => Display.Isolate(VoucherText.Total(v, d));
        // The third figure is the statement net minus the ledger balance, so a statement net of
        // 1000 against a ledger balance of 950 shows 50.
        Balances = Texts.Format("Bank.Balances", Amount(report.LedgerBalance, decimals),
            Amount(report.StatementNet, decimals), Amount(report.StatementNet - report.LedgerBalance, decimals));
    }
}
