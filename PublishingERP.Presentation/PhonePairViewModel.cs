using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>
/// The "open a code on your phone" panel — only for a desktop linked
/// to its cloud. Asks the server for a one-time code, draws it as a QR and
/// renews it each time it runs out, stops showing it the moment a phone has
/// consumed it, and says plainly when there is no cloud to pair with.
/// </summary>
public sealed class PhonePairViewModel : PageViewModel
{
    /// <summary>How long the code is renewed on its own.</summary>
    public static readonly TimeSpan AutoRenewLimit = TimeSpan.FromMinutes(10);

    /// <summary>
    /// All three delegates are null together when there is no cloud. IsCloud tests only _issue, so
    /// Issue and Check rely on the other two being set with it.
    /// </summary>
    private readonly Func<(string Code, int Lifetime)>? _issue;
    private readonly Func<string, string?>? _paired;
    private readonly Func<string, string>? _url;
    private string? _code;
    private int _secondsLeft;
    private int _elapsed;
    private CancellationTokenSource? _loop;

    /// <summary>The web address of this database.</summary>
    public string Url { get; private set; } = "";

    /// <param name="autoRenew">
    /// Renew the code on its own, until it is read or
    /// <see cref="AutoRenewLimit"/> passes.
    /// </param>
    public PhonePairViewModel(string userName,
        Func<(string Code, int Lifetime)>? issue, Func<string, string?>? paired, Func<string, string>? url,
        bool autoRenew = true)
    {
        _issue = issue;
        _paired = paired;
        _url = url;
        ForUser = Texts.Format("PhonePair.ForUser", userName);
        NewCode = new RelayCommand(() =>
        {
            // A manual renewal starts the ten-minute auto-renew window again.
            _elapsed = 0;
            Attempt(Issue);
            if (autoRenew) Start();
        }, () => IsCloud);

        if (!IsCloud)
        {
            Error = Texts.Get("PhonePair.CloudOnly");
        }
        else
        {
            Attempt(Issue);
            if (autoRenew) Start();
        }
    }

    /// <summary>Builds the panel on the shell's own cloud link.</summary>
    public static PhonePairViewModel For(ShellViewModel shell, UserAccount user)
    {
        var cloud = shell.Cloud;
        if (cloud is null) return new PhonePairViewModel(user.DisplayName, null, null, null);
        return new PhonePairViewModel(user.DisplayName, cloud.ScanPairCode, cloud.ScanPairedDevice,
            cloud.ScanPairUrl);
    }

    /// <summary>Whether there is a cloud to pair with.</summary>
    public bool IsCloud => _issue is not null;
    public string ForUser { get; }
    public RelayCommand NewCode { get; }

    /// <summary>The code as a grid of dark and light modules.</summary>
    public bool[,]? Matrix { get; private set; }

    /// <summary>Seconds until the code is renewed on its own.</summary>
    public int SecondsLeft => _secondsLeft;

    /// <summary>The wording under the code.</summary>
    public string RenewText => !IsPaired && Matrix is not null
        ? Texts.Format("PhonePair.Renews", _secondsLeft) : "";

    /// <summary>Whether a phone has consumed the latest code.</summary>
    public bool IsPaired { get; private set; }

    /// <summary>Whether a code is on the screen.</summary>
    public bool ShowCode => Matrix is not null && !IsPaired;

    /// <summary>Asks the server for a code.</summary>
    public void Issue()
    {
        var (code, lifetime) = _issue!();
        _code = code;
        Url = _url!(code);
        Matrix = QrCode.Encode(Url, null);
        _secondsLeft = lifetime;
        IsPaired = false;
        Info = null;
        Raise(nameof(Matrix));
        Raise(nameof(Url));
        Raise(nameof(SecondsLeft));
        Raise(nameof(RenewText));
        Raise(nameof(IsPaired));
        Raise(nameof(ShowCode));
    }

    /// <summary>Checks whether a phone has consumed the current code.</summary>
    public void Check()
    {
        // Returns early before any code is issued, and once a phone has paired, so the server is
        // not asked again.
        if (_code is null || IsPaired) return;
        var device = _paired!(_code);
        if (device is null) return;
        IsPaired = true;
        Info = Texts.Format("PhonePair.Paired", Display.Isolate(device));
        _loop?.Cancel();
        Raise(nameof(IsPaired));
        Raise(nameof(ShowCode));
        Raise(nameof(RenewText));
    }

    /// <summary>One per second while the loop runs.</summary>
    public void Tick()
    {
        if (IsPaired || _code is null) return;
        // With an even lifetime the check runs on every odd count. For example, 60 seconds gives
        // checks at 58, 56 and so on down to 2.
        _secondsLeft--;
        _elapsed++;

        // Pairing is checked every other second.
        if (_secondsLeft % 2 == 0) Check();
        if (IsPaired) return;

        // The code is renewed one second before it runs out, so the code on screen is never one
        // that has already expired.
        if (_secondsLeft <= 1)
        {
            // The limit is checked only at renewal time, so the last code can stay up to one
            // lifetime past ten minutes. With 10 minutes and 60-second codes this is 600 seconds.
            if (_elapsed >= AutoRenewLimit.TotalSeconds)
            {
                _loop?.Cancel();
                Matrix = null;
                Info = Texts.Get("PhonePair.Stopped");
                Raise(nameof(Matrix));
                Raise(nameof(ShowCode));
                Raise(nameof(RenewText));
                return;
            }

            Issue();
        }

        Raise(nameof(SecondsLeft));
        Raise(nameof(RenewText));
    }

    private void Start()
    {
        _loop?.Cancel();
        // Each loop captures its own token source. A Start that replaces it cancels the old loop
        // rather than leaving two tickers running.
        var loop = _loop = new CancellationTokenSource();
        _ = Run();

        async Task Run()
        {
            while (!loop.IsCancellationRequested)
            {
                // Cancelling during the delay ends the loop quietly. Errors from Tick are handled
                // by Attempt, so one failed check does not stop the loop.
                try { await Task.Delay(1000, loop.Token); }
                catch (OperationCanceledException) { return; }
                Attempt(Tick);
            }
        }
    }

    /// <summary>Stops issuing new codes.</summary>
    public void Stop() => _loop?.Cancel();
}
