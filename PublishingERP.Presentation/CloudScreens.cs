using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Is the server a publishing ERP at all?</summary>
public enum ServerState { Checking, Available, Unavailable }

/// <summary>The choice between the two modes - the first page on a device that has been used before (ADR-052).</summary>
public sealed class ModeChoiceViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    public ModeChoiceViewModel(ShellViewModel shell)
    {
        _shell = shell;
        Continue = new(() => Attempt(() => _shell.ChooseMode(IsCloud ? "cloud" : "local")));
    }
    private bool _local;
    /// <summary>
    /// Setting one mode clears the other, so the two behave as radio buttons; setting a flag to
    /// false clears nothing.
    /// </summary>
    public bool IsLocal { get => _local; set { if (Set(ref _local, value) && value) IsCloud = false; } }
    private bool _cloud = true;
    public bool IsCloud { get => _cloud; set { if (Set(ref _cloud, value) && value) IsLocal = false; } }
    public RelayCommand Continue { get; }
}

/// <summary>What both cloud screens have in common: the chance to use a local company instead, and the server check behind it.</summary>
public abstract class CloudPageViewModel : PageViewModel
{
    private ServerState _server;

    protected CloudPageViewModel(ShellViewModel shell, string info)
    {
        Shell = shell; Info = info;
        UseLocal = new(() => Attempt(() => Shell.ChooseMode("local")));
        // CheckServer is started and not awaited; the server state updates later on the UI
        // context.
        CheckServer();
        // A possible address change (ADR-073) matters on *every* cloud screen - a refused
        // sign-in too - not only the activation code page.
        shell.RefreshCloudAddressAsync();
    }

    protected ShellViewModel Shell { get; }

    public RelayCommand UseLocal { get; }
    public bool CanUseLocal => !Shell.IsPos;

    public ServerState Server
    {
        get => _server;
        protected set { if (Set(ref _server, value)) { Raise(nameof(ServerText)); Raise(nameof(IsServerAvailable)); } }
    }

    public bool IsServerAvailable => Server == ServerState.Available;

    public string ServerText => Server switch
    {
        ServerState.Available => Texts.Get("Cloud.ServerAvailable"),
        ServerState.Unavailable => Texts.Get("Cloud.ServerUnavailable"),
        _ => Texts.Get("Cloud.ServerChecking")
    };

    /// <summary>Off the UI thread: whatever answers on the address must speak protocol (ADR-055).</summary>
    public async Task CheckServer()
    {
        var factory = Shell.CloudFactory;
        if (factory == null) { Server = ServerState.Unavailable; return; }
        var ui = SynchronizationContext.Current;
        // Ping runs on a pool thread because it blocks on HTTP.
        var ok = await Task.Run(() => factory().Ping());
        // Without a synchronization context, as in tests, the state is set right away on the
        // continuation thread.
        if (ui == null) Server = ok ? ServerState.Available : ServerState.Unavailable;
        else ui.Post(_ => Server = ok ? ServerState.Available : ServerState.Unavailable, null);
    }

    protected CloudClient NewClient() => Shell.CloudFactory?.Invoke()
        ?? throw new Domain.DomainException(Texts.Get("Cloud.Unavailable"));
}

/// <summary>Enter the activation code from your licence certificate (ADR-057). One code serves the whole company, and pairs the device at activation, so there is no separate approval step (ADR-077).</summary>
public sealed class CloudActivationViewModel : CloudPageViewModel
{
    public CloudActivationViewModel(ShellViewModel shell, string info) : base(shell, info)
    {
        Submit = new(DoSubmit);
    }

    /// <summary>Shown once, on the login that follows a revoked activation (ADR-076) - then to nobody else.</summary>
    public string? Notice { get => Error ?? null; init => Error = value; }

    private string _code = "";
    public string ActivationCode { get => _code; set => Set(ref _code, value ?? ""); }
    public RelayCommand Submit { get; }

    private void DoSubmit() => Attempt(() =>
    {
        var code = (ActivationCode ?? "").Trim().ToUpperInvariant();
        // A code with no ASCII letter or digit is refused without contacting the server.
        if (!code.Any(char.IsAsciiLetterOrDigit)) throw new Domain.DomainException(Texts.Get("Cloud.Activation.Wrong"));
        var (company, name) = NewClient().Activate(code);
        Server = ServerState.Available;
        // Reaching the server proves it is available, even if the background check has not
        // finished yet.
        Shell.Activated(code, company, name);
    });
}

/// <summary>Sign in with your publishing ERP account - your own user id and password (ADR-059). After activation every company device shows this.</summary>
public sealed class CloudLoginViewModel : CloudPageViewModel
{
    private readonly LoginMemory _memory;

    public CloudLoginViewModel(ShellViewModel shell, string info) : base(shell, info)
    {
        Submit = new(DoSubmit);
        _memory = new(shell.LoginVault, shell.CloudLoginScope);
        // A remembered password fills the field; the user still has to submit.
        if (_memory.Saved is { } saved) { _user = saved.UserId; Password = saved.Password; }
    }

    /// <summary>Off on a device that cannot keep a password (Linux without a secret store, ADR-083).</summary>
    public bool CanRemember => _memory.Available;

    /// <summary>Remember the sign-in on this device, so it resumes without a login page (ADR-060).</summary>
    public bool Remember
    {
        get => _memory.Remember;
        set { _memory.Set(value); Raise(nameof(Remember)); }
    }

    public string CompanyName => Shell.Options.Current.CloudCompanyName ?? "";
    private string _user = "";
    public string UserId { get => _user; set => Set(ref _user, value ?? ""); }
    public string Password { get; set; } = "";
    public RelayCommand Submit { get; }

    private void DoSubmit()
    {
        var revoked = false;
        Attempt(() =>
        {
            var options = Shell.Options.Current;
            var activation = options.CloudActivation ?? throw new Domain.DomainException(Texts.Get("Cloud.Activation.Wrong"));
            var client = NewClient();
            // User ids are sent trimmed and lower-cased; the saved sign-in keeps only the trimmed
            // form.
            try { client.SignInActivated(activation, (UserId ?? "").Trim().ToLowerInvariant(), Password, options.CloudCompany); }
            catch (CloudException ex) when (ex.Failure == CloudFailure.ActivationRevoked) { revoked = true; return; }
            Server = ServerState.Available;
            // One welcome decision for every client type - localized, non-denial (ADR-068).
            try { if (client.User is { } welcomed) Shell.EnsureAdmitted(welcomed); }
            catch (Domain.DomainException) { client.SignOut(); throw; }
            _memory.SignedIn((UserId ?? "").Trim(), Password);
            // The password is cleared from the view model once it has been handed to the login
            // memory.
            Password = "";
            Shell.CloudSignedIn(client);
        });
        if (revoked) Shell.ActivationRevoked();     // opens the screen the message belongs with (ADR-076)
    }
}
