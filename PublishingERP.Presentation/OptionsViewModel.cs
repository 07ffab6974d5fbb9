using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The on-computer settings: where backups, printouts and exports go, and what happens after a printout.
/// </summary>
public sealed class OptionsViewModel : PageViewModel
{
    /// <summary>
    /// The shell owns the session, the options store, licensing and cloud access; this screen reads
    /// them on each use.
    /// </summary>
    private readonly ShellViewModel _shell;
    private bool _open;
    private string _language;
    private bool _bilingual;
    private string _backup = "";
    private string _print = "";
    private string _export = "";
    private string _vat = "";

    public OptionsViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Save = new RelayCommand(() => Attempt(Persist));
        Undo = new RelayCommand(() => { Error = null; Info = null; Load(); });
        SaveCompany = new RelayCommand(() => Attempt(PersistCompany));
        SaveLanguage = new RelayCommand(() => Attempt(PersistLanguage));
        Languages = LanguageChoices.All;
        // The starting language is the user's own, or the current interface language when nobody
        // is signed in.
        _language = _shell.Session?.CurrentUser?.Language ?? Texts.Language;
        Load();
    }

    /// <summary>The interface languages on offer.</summary>
    public IReadOnlyList<Choice<string>> Languages { get; }

    /// <summary>The chosen interface language; unsaved until <see cref="SaveLanguage"/>.</summary>
    public string Language
    {
        get => _language;
        // A null value falls back to "ar".
        set => Set(ref _language, value ?? "ar");
    }

    public RelayCommand SaveLanguage { get; }

    /// <summary>Whether <see cref="SaveLanguage"/> applies to someone's own language; no one, when there is no session.</summary>
    public bool HasUser => _shell.Session?.CurrentUser is not null;

    private void PersistLanguage()
    {
        var session = _shell.Session;
        var user = session?.CurrentUser;
        if (user is null)
        {
            return;
        }

        // Saving the same language again only reports that nothing changed, so the program is not
        // relaunched for nothing.
        if (user.Language == Language)
        {
            Info = Texts.Get("Options.LanguageUnchanged");
            return;
        }

        // The account is owned by whichever server holds the users: there is no second copy to write into,
        // so an in-process database does the change itself and a remote one asks for it.
        var updated = _shell.Cloud is { } cloud ? cloud.SetOwnLanguage(Language)
                      : UserPreferences.SetOwnLanguage(session!.Users, _shell.Clock, user, Language);
        // Everything drawn so far is in the old tongue, so the program begins again.
        _shell.Relaunch(updated);
    }

    /// <summary>Whether this machine works online against a server.</summary>
    public bool IsCloud => _shell.IsCloud;

    public string CloudCompanyName => _shell.Options.Current.CloudCompanyName ?? "—";

    public string CloudActivationMasked => ActivationMask(_shell.Options.Current.CloudActivation);

    /// <summary>Whether the company may be changed here: only online, and only by an administrator.</summary>
    public bool CanChangeCompany => _shell.IsCloud && (_shell.Session?.CurrentUser?.IsAdmin ?? false);

    /// <summary>
    /// A new command is built on each read, so bindings that read it more than once get different
    /// instances.
    /// </summary>
    public RelayCommand ChangeCompany => new(() => Attempt(() => _shell.ChangeCompany()));

    /// <summary>
    /// A cloud machine never shows a licence here, whatever licensing holds.
    /// </summary>
    private LicenseView? LicenseNow => _shell.IsCloud ? null : _shell.Licensing?.View;

    /// <summary>Whether there is a licence to show at all, which a cloud machine never has here.</summary>
    public bool HasLicense => LicenseNow is not null;

    public string LicenseSubscriber => LicenseNow is { } view
                                       ? view.Subscriber ?? (view.SubscriptionId is { } n ? Texts.Format("Options.License.Number", n) : "—")
                                       : "";

    public string LicenseStatusText => LicenseNow is not { } view ? "" : view.Condition switch
    {
        LicenseCondition.Active or LicenseCondition.Expiring =>
            view.EndsOn is { } end ? Texts.Format("Options.License.ActiveUntil", Display.Isolate(Display.Date(end)))
                                   : Texts.Get("Options.License.ActiveOpen"),
        LicenseCondition.Grace => Texts.Format("License.Bar.Grace", Display.Isolate(Display.Date(view.GraceEndsOn!.Value))),
        LicenseCondition.Unlicensed => Texts.Get("License.Bar.Unlicensed"),
        LicenseCondition.Expired => Texts.Get("Subscription.Bar.Expired"),
        LicenseCondition.Suspended => Texts.Get("Subscription.Bar.Suspended"),
        LicenseCondition.Released => Texts.Get("License.Bar.Released"),
        LicenseCondition.Revoked => Texts.Get("License.Bar.Revoked"),
        _ => Texts.Format("License.Bar.Excess", view.BlockLimit ?? 0),
    };

    /// <summary>Whether the licence currently lets this computer write.</summary>
    public bool LicenseIsWritable => LicenseNow?.IsWritable ?? false;

    /// <summary>
    /// Limits show only when both the device and the user counts are present; otherwise a dash.
    /// </summary>
    public string LicenseLimits => LicenseNow is { Devices: { } d, Users: { } u } ? Texts.Format("Options.License.LimitsValue", d, u) : "—";

    public string LicenseDevice => _shell.Licensing?.Device.Name is { Length: > 0 } name ? name : "—";

    public string LicenseCodeMasked => LicenseNow?.Code is { } code ? CodeMask(code) : Texts.Get("Options.License.NoCode");

    public bool CanEnterCode => HasLicense && (_shell.Session?.CurrentUser?.IsAdmin ?? false);

    public RelayCommand EnterCode => new(() => _shell.OpenActivation(null));

    /// <summary>
    /// A code with its middle obscured but its prefix, first group and last characters left in the clear.
    /// </summary>
    public static string CodeMask(string code)
    {
        var normalized = OfflineCodes.Normalize(code);
        // Codes that are too short or without the expected prefix fall back to the generic mask.
        if (!normalized.StartsWith("RQL", StringComparison.Ordinal) || normalized.Length < 14)
        {
            return ActivationMask(code);
        }

        // Keeps characters 3–7 and the last four; with the minimum of 14, that hides five in the
        // middle.
        return $"{"RQL"}-{normalized[3..8]}-•••••-{normalized[^4..]}";
    }

    public static string ActivationMask(string code)
    {
        // Only ASCII letters and digits count, upper-cased; fewer than six show as a dash so
        // nothing is given away.
        var kept = new string([.. (code ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant)]);
        return kept.Length < 6 ? "—" : kept[..2] + "-••••-" + kept[^4..];
    }

    public RelayCommand Save { get; }
    public RelayCommand Undo { get; }
    public RelayCommand SaveCompany { get; }

    /// <summary>Whether product names carry their other-tongue names; the company's to decide, not this computer's.</summary>
    public bool BilingualNames
    {
        get => _bilingual;
        set => Set(ref _bilingual, value);
    }

    /// <summary>The default tax as a percentage; saved separately, into the database rather than onto this machine.</summary>
    public string VatRateText
    {
        get => _vat;
        set => Set(ref _vat, value ?? "");
    }

    public bool CanEditCompany => _shell.Session?.CurrentUser?.IsAdmin ?? false;

    public string Hint => Texts.Get("Options.Hint");

    public string BackupFolder { get => _backup; set => Set(ref _backup, value ?? ""); }

    public string PrintFolder { get => _print; set => Set(ref _print, value ?? ""); }

    public string ExportFolder { get => _export; set => Set(ref _export, value ?? ""); }

    public bool OpenAfterPrint { get => _open; set => Set(ref _open, value); }

    private void Load()
    {
        var current = _shell.Options.Current;
        BackupFolder = current.BackupFolder;
        PrintFolder = current.PrintFolder;
        ExportFolder = current.ExportFolder;
        OpenAfterPrint = current.OpenAfterPrint;
        // Stored as a fraction and shown as a percentage: 0.15 becomes "15", and 0.125 becomes
        // "12.5".
        VatRateText = _shell.Session is { } s ? Percent(s.CompanySettings.VatRate) : "";
        BilingualNames = _shell.Session?.Kernel.Profile.BilingualNames ?? false;
    }

    private static string Percent(decimal rate) => (rate * 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Saves the tax rate into the database, and the name setting into the company record with it.</summary>
    private void PersistCompany()
    {
        var s = _shell.Session;
        if (s is null)
        {
            return;
        }

        var text = VatRateText.Trim();
        // Must lie from 0 up to but not including 100; an empty entry is rejected, never read as
        // zero.
        if (text.Length == 0 || !VoucherText.TryAmount(text, out var perCent) || perCent is < 0 or >= 100)
        {
            throw new DomainException(Texts.Get("Options.VatInvalid"));
        }

        var rate = perCent / 100;
        var before = s.CompanySettings.VatRate;
        SessionCommands.Do(s, s.CompanySettings.SetVatRate, rate);
        // Re-read from the settings after saving, so the box shows what was stored.
        VatRateText = Percent(s.CompanySettings.VatRate);

        var profile = s.Kernel.Profile;
        // Compared with the company profile as it stands now, so the profile is rewritten only
        // when the setting changes.
        var namesChanged = profile.BilingualNames != BilingualNames;
        if (namesChanged)
        {
            SessionCommands.Do(s, s.MasterData.SaveCompany, profile with { BilingualNames = BilingualNames });
        }

        var saved = new List<string>();
        // Compared with the rate held before the save, so re-saving the same rate reports it
        // unchanged.
        if (before != rate)
        {
            saved.Add(Texts.Format("Options.VatSaved", Display.Isolate(VatRateText)));
        }

        if (namesChanged)
        {
            saved.Add(Texts.Get(BilingualNames ? "Options.BilingualOn" : "Options.BilingualOff"));
        }

        Info = saved.Count == 0 ? Texts.Format("Options.VatUnchanged", Display.Isolate(VatRateText))
                                : string.Join(" ", saved);
    }

    private string Folder(string text, string what)
    {
        var folder = (text ?? "").Trim();
        if (folder.Length == 0)
        {
            throw new DomainException(Texts.Format("Options.FolderRequired", what));
        }

        try
        {
            // The folder is created on save, so a path that cannot be made is rejected now rather
            // than at the first backup or printout.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            throw new DomainException(Texts.Format("Options.FolderBad", what, Display.Isolate(folder)));
        }

        return folder;
    }

    private void Persist()
    {
        // Each folder is checked in turn and the first bad one throws, so nothing is saved unless
        // all three pass.
        _shell.Options.Save(_shell.Options.Current with
        {
            BackupFolder = Folder(BackupFolder, Texts.Get("Options.Backup")),
            PrintFolder = Folder(PrintFolder, Texts.Get("Options.Print")),
            ExportFolder = Folder(ExportFolder, Texts.Get("Options.Export")),
            OpenAfterPrint = OpenAfterPrint,
        });
        // Reloaded so the boxes show the trimmed paths that were stored.
        Load();
        Info = Texts.Get("Options.Saved");
    }
}
