using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The whole of Developer Mode. Resetting the company is a deliberately awkward thing to do
/// — the button is disabled until the exact company name is typed in a second box.
/// </summary>
public sealed class DeveloperToolsViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    private readonly Action _exit;
    private string _confirmation = "";

    /// <summary>
    /// The PostgreSQL account handed to the reset when this PC connects to the server as
    /// the application account.
    /// </summary>
    public string ServerUser { get; set; } = "postgres";
    public string ServerPassword { get; set; } = "";

    public DeveloperToolsViewModel(ShellViewModel shell, ErpSession session, Action exit)
    {
        _shell = shell;
        _exit = exit;
        CompanyName = session.Kernel.CompanyName;
        // The command is enabled only while CanReset holds; DoReset checks again in case state
        // changed since.
        Reset = new RelayCommand(() => Attempt(DoReset), () => CanReset);
        // Locking on exit means Developer Mode always asks for the password again next time.
        ExitMode = new RelayCommand(() => { shell.Developer.Lock(); _exit(); });
        Log = ResetLog.Read(shell.ResetLogFolder);
    }

    public string CompanyName { get; }

    public string WhatText => Texts.Format("Dev.Reset.What", CompanyName);
    public string ConfirmLabel => Texts.Format("Dev.Reset.ConfirmLabel", CompanyName);

    /// <summary>Where each reset's backup is written, so the operator knows where to look.</summary>
    public string BackupFolder => _shell.BackupFolder;

    public string Confirmation
    {
        get => _confirmation;
        set
        {
            // Null from the binding becomes empty, so Trim in CanReset never meets null.
            if (Set(ref _confirmation, value ?? ""))
            {
                Raise(nameof(CanReset));
                Reset.Refresh();
            }
        }
    }

    public bool CanReset =>
        _shell.Developer.IsUnlocked &&
        string.Equals(Confirmation.Trim(), CompanyName.Trim(), StringComparison.Ordinal);

    public RelayCommand Reset { get; }
    public RelayCommand ExitMode { get; }

    /// <summary>Newest first, read from the file beside the application — still there after a reset.</summary>
    public IReadOnlyList<ResetLogEntry> Log { get; }
    public bool HasLog => Log.Count > 0;

    public string? LastBackup { get; private set; }

    /// <summary>
    /// Shown only when this PC reaches the data through PostgreSQL as the application
    /// account, so the server account above can be supplied for the reset.
    /// </summary>
    public bool NeedsServerAdmin => _shell.Admin.IsAppRole;

    private void DoReset()
    {
        if (!_shell.Developer.IsUnlocked)
        {
            throw new DomainException(Texts.Get("Dev.Wrong"));
        }

        if (!CanReset)
        {
            throw new DomainException(Texts.Get("Dev.Reset.Mismatch"));
        }

        LastBackup = _shell.ResetCompany(ServerUser, ServerPassword);
        // Cleared after a successful reset only; if ResetCompany throws it stays for another try.
        ServerPassword = "";
    }
}
