using System.Runtime.InteropServices;
using PublishingERP.Application;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>One labelled fact of the About page.</summary>
public sealed record AboutRow(string Label, string Value, bool IsLatin);

/// <summary>One software the product is built on.</summary>
public sealed record AboutComponent(string Name, string Use, string License);

/// <summary>
/// The About page read as support needs it: what program this is, which build, where the data lives, and
/// the details a user reads to a caller first — what system they are working on and against what. Values
/// that belong to the server (the schema version) read "—" on a cloud client rather than pretending the
/// client has them.
/// </summary>
public sealed class AboutViewModel : PageViewModel
{
    private readonly int _year;
    private readonly ShellViewModel _shell;
    private readonly System.Action? _openDeveloperTools;

    public AboutViewModel(ShellViewModel shell, ErpSession session, UserAccount user, System.Action? openDeveloperTools = null)
    {
        _shell = shell;
        _openDeveloperTools = openDeveloperTools;
        // Opening the prompt clears any earlier error and any typed password, so a fresh attempt
        // never shows stale text.
        OpenDevPrompt = new RelayCommand(() => { DevError = null; DevPassword = ""; IsDevPromptOpen = true; });
        CancelDevPrompt = new RelayCommand(() => { DevPassword = ""; IsDevPromptOpen = false; });
        UnlockDeveloper = new RelayCommand(DoUnlock);

        var version = shell.ProgramVersion ?? new System.Version(1, 0, 0);
        // Version.Build is -1 when the version has only two parts; clamping to 0 keeps the text at
        // "1.0.0" rather than "1.0.-1".
        VersionText = $"{version.Major}.{version.Minor}.{System.Math.Max(version.Build, 0)}";
        BuildDateText = shell.ProgramBuildDate is { } built ? Display.Date(built) : "—";
        _year = shell.ProgramBuildDate?.Year ?? shell.Clock.UtcNow.Year;

        var cloud = shell.Cloud;
        string schema, serverText, database;
        if (cloud != null)
        {
            schema = "—";
            // A cloud client reads the host only; it has no port or database of its own to show.
            serverText = cloud.Server?.Host ?? "—";
            database = Texts.Format("About.CloudCompany", cloud.Company ?? "—");
        }
        else
        {
            // Any failure reading the schema leaves "—" rather than stopping the About page from
            // opening, since the page is meant to open when something is wrong.
            try { schema = shell.Admin.SchemaVersion(shell.Database).ToString(); } catch (System.Exception) { schema = "—"; }
            var address = shell.Admin.Server;
            serverText = $"{address.Host}:{address.Port}";
            // A translated name is for people; the database is named by its own code.
            database = shell.Database;
        }

        // The order here is also the order of lines in SupportText and in the mail body, so moving
        // a row moves it there too.
        Rows = new[]
        {
            new AboutRow(Texts.Get("About.Company"), session.Kernel.CompanyName, false),
            new AboutRow(Texts.Get("About.Server"), serverText, true),
            new AboutRow(Texts.Get("About.Database"), database, true),
            new AboutRow(Texts.Get("About.Schema"), schema, true),
            new AboutRow(Texts.Get("About.User"), $"{user.DisplayName} ({user.UserId})", false),
            new AboutRow(Texts.Get("About.System"),
                $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})", true),
            new AboutRow(Texts.Get("About.Runtime"), RuntimeInformation.FrameworkDescription, true),
            new AboutRow(Texts.Get("About.Settings"), shell.SettingsFolder ?? "—", true),
        };

        Components = new[]
        {
            new AboutComponent("QuestPDF", Texts.Get("About.Use.Printing"), "QuestPDF Community License"),
            new AboutComponent("Npgsql", Texts.Get("About.Use.Database"), "PostgreSQL License"),
            new AboutComponent("Almarai", Texts.Get("About.Use.PrintFont"), "SIL OFL 1.1"),
            new AboutComponent("Reem Kufi", Texts.Get("About.Use.Logo"), "SIL OFL 1.1"),
            new AboutComponent("Fluent UI System Icons", Texts.Get("About.Use.Icons"), "MIT"),
            new AboutComponent(".NET", Texts.Get("About.Use.Runtime"), "MIT"),
        };

        // ContactMailto is built at the moment of the click, so the body carries the rows as they
        // stand then.
        Contact = new RelayCommand(() => OpenLink?.Invoke(ContactMailto));
        Copy = new RelayCommand(() =>
        {
            // Info is set even when no clipboard action is bound, so the page can say "copied"
            // when nothing was copied.
            CopyToClipboard?.Invoke(SupportText);
            Info = Texts.Get("About.Copied");
        });
    }

    /// <summary>Whether this device has developer mode set up; the page shows no secret otherwise.</summary>
    public bool HasDeveloperMode => _shell.Developer.IsConfigured;

    private bool _devPrompt;
    public bool IsDevPromptOpen { get => _devPrompt; private set => Set(ref _devPrompt, value); }

    private string? _devError;
    public string? DevError { get => _devError; private set { if (Set(ref _devError, value)) Raise(nameof(HasDevError)); } }
    public bool HasDevError => !string.IsNullOrEmpty(_devError);

    /// <summary>Never left in the view model once the page is finished with it.</summary>
    public string DevPassword { private get; set; } = "";

    public RelayCommand OpenDevPrompt { get; }
    public RelayCommand CancelDevPrompt { get; }
    public RelayCommand UnlockDeveloper { get; }

    private void DoUnlock()
    {
        // The password is cleared right after the check, whatever the result, so it does not
        // outlive a single attempt.
        var status = _shell.Developer.TryUnlock(DevPassword);
        DevPassword = "";
        switch (status)
        {
            case DeveloperUnlock.Unlocked:
                DevError = null;
                IsDevPromptOpen = false;
                _openDeveloperTools?.Invoke();
                break;
            case DeveloperUnlock.Locked:
                // Locked means repeated failures have shut the door for a while; the message names
                // the minutes left rather than saying the password is wrong.
                DevError = Texts.Format("Dev.Locked", _shell.Developer.LockedMinutes);
                break;
            // Every other status reads as a wrong password.
            default:
                DevError = Texts.Get("Dev.Wrong");
                break;
        }
    }

    /// <summary>"1.1.0" — the program's own version.</summary>
    public string VersionText { get; }

    /// <summary>When this build was made; "—" when that is not known.</summary>
    public string BuildDateText { get; }

    public string Developer => Texts.Get("About.DeveloperName");

    public string SupportEmail => Texts.Get("About.SupportEmail");
    public string SupportMailto => "mailto:" + SupportEmail;

    /// <summary>The host alone; the page prints the scheme where it is wanted and links the whole thing.</summary>
    public string Website => Texts.Get("About.WebsiteHost");
    /// <summary>
    /// Website holds the host alone, so the scheme is added once here and never doubled.
    /// </summary>
    public string WebsiteUrl => "https://" + Website;

    public string Phone => Texts.Get("About.PhoneNumber");

    /// <summary>
    /// A mailto that opens the mail program already pointed at support, subject and body filled in — the
    /// build number in the body is what makes a support message answerable. No server sends it; the user's
    /// own mail sends, with their own address behind it.
    /// </summary>
    public string ContactMailto =>
        SupportMailto
        + "?subject=" + System.Uri.EscapeDataString(Texts.Format("About.Contact.Subject", VersionText))
        + "&body=" + System.Uri.EscapeDataString(Texts.Get("About.Contact.Body") + "\r\n\r\n—\r\n" + SupportText.Replace("\n", "\r\n"));

    public RelayCommand Contact { get; }

    /// <summary>Opens an address the system already knows how to hand to the browser or a mail program.</summary>
    public System.Action<string>? OpenLink { get; set; }

    // The licence's own words where it has any; otherwise the plain active state of the install or cloud company.
    private LicenseStatus? Status => LicenseStatus.Of(_shell);

    /// <summary>
    /// A cloud client counts as licensed by its cloud connection; an installed one by its licensing
    /// object.
    /// </summary>
    public bool HasLicense => _shell.IsCloud ? _shell.Cloud != null : _shell.Licensing != null;

    /// <summary>
    /// With no licence status of its own, a local install shows its device count when it has one,
    /// and a plain active text otherwise.
    /// </summary>
    public string LicenseText => Status?.Text
        ?? (_shell.IsCloud
            ? Texts.Get("About.License.Cloud")
            : _shell.Licensing?.View.Devices is { } c
                ? Texts.Format("About.License.ActiveDevices", c)
                : Texts.Get("About.License.Active"));

    public string LicenseTone => Status?.Tone ?? "ok";

    public string Copyright => Texts.Format("About.Copyright", _year, Developer);

    public System.Collections.Generic.IReadOnlyList<AboutRow> Rows { get; }

    /// <summary>The software the product is built on, with what it is used for and its licence.</summary>
    public System.Collections.Generic.IReadOnlyList<AboutComponent> Components { get; }

    public RelayCommand Copy { get; }

    /// <summary>Hands the support text to the desktop clipboard; the desktop binds the call, not this file.</summary>
    public System.Action<string>? CopyToClipboard { get; set; }

    /// <summary>
    /// Everything the page shows, as one block for a message to support: the program with its build, then
    /// the rows.
    /// </summary>
    public string SupportText
    {
        get
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine($"{Texts.Get("App.Name")} {VersionText} ({BuildDateText})");
            foreach (var row in Rows)
                text.AppendLine($"{row.Label}: {row.Value}");
            // TrimEnd drops the last line break AppendLine left, so pasted text ends on the final
            // row.
            return text.ToString().TrimEnd();
        }
    }
}
