using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// صفحة <strong>التحديثات</strong> — تبحث عن إصدار أحدث وتعرض ما فيه، ثم تنزّل المثبّت وتتحقّق من
/// حجمه وبصمته قبل تشغيله. في نقطة البيع تبحث وحدها حين تُفتح، إذ لا شريط تنبيه هناك.
/// </summary>
public sealed class UpdatesViewModel : PageViewModel
{
    private readonly UpdateService? _updates;
    private readonly Action<string>? _launchInstaller;
    private UpdateManifest? _found;
    private bool _busy;
    private double _progress;
    private string _status = "";

    /// <param name="canInstall">Whether this user may install (the office: administrators only).</param>
    /// <param name="pos">The panel inside the till, which checks as soon as it is made.</param>
    public UpdatesViewModel(UpdateService? updates, Action<string>? launchInstaller, bool canInstall = true, bool pos = false)
    {
        _updates = updates;
        _launchInstaller = launchInstaller;
        CanInstall = canInstall;
        CurrentText = updates is null ? "" : Texts.Format("Update.Current", Display.Isolate(updates.Current.ToString()));
        Status = Texts.Get(updates is null ? "Update.Unavailable" : "Update.NotChecked");
        Check = new RelayCommand(() => _ = CheckNow(), () => _updates is not null && !_busy);
        Install = new RelayCommand(() => _ = InstallNow(),
            () => _found is not null && CanInstall && _launchInstaller is not null && !_busy);
        if (pos && updates is not null) _ = CheckNow();
    }

    public RelayCommand Check { get; }
    public RelayCommand Install { get; }

    public bool CanInstall { get; }

    /// <summary>The version now running.</summary>
    public string CurrentText { get; }

    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>What the newer version brings, from its manifest.</summary>
    public IReadOnlyList<string> Notes => _found?.Notes ?? [];

    public bool HasUpdate => _found is not null;

    public bool IsBusy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) { Check.Refresh(); Install.Refresh(); } }
    }

    /// <summary>The download so far, 0–100.</summary>
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private async Task CheckNow() => await Busy(async () =>
    {
        _found = await _updates!.CheckAsync();
        Raise(nameof(HasUpdate));
        Raise(nameof(Notes));
        Install.Refresh();
        Status = _found is null ? Texts.Get("Update.None")
            : Texts.Format("Update.Available", Display.Isolate(_found.Version.ToString()),
                _found.Published is { } day ? Display.Date(day) : "");
    });

    private async Task InstallNow() => await Busy(async () =>
    {
        var update = _found!;
        Progress = 0;
        Status = Texts.Get("Update.Downloading");
        var path = await _updates!.DownloadAsync(update,
            new Progress<long>(bytes => Progress = update.Size > 0 ? Math.Min(100, bytes * 100.0 / update.Size) : 0));
        Progress = 100;
        Status = Texts.Get("Update.Installing");
        _launchInstaller!(path);
    });

    /// <summary>
    /// One check or download at a time; a refusal or a network failure becomes the page's error,
    /// since no connection is an ordinary state, not a crash, and the status stays as it was.
    /// </summary>
    private async Task Busy(Func<Task> work)
    {
        Error = null;
        Info = null;
        IsBusy = true;
        var status = Status;
        try { await work(); }
        catch (DomainException ex) { Status = status; Error = ex.Message; }
        catch (Exception ex) { Status = status; Error = Texts.Format("Update.Failed", ex.Message); }
        finally { IsBusy = false; }
    }
}
