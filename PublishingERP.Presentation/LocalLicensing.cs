using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The local client: offline verification first, a signed server certificate
/// as the freshest view.
/// </summary>
public sealed class LocalLicensing
{
    /// <summary>
    /// Passed to every evaluation as the cap on any grace end.
    /// </summary>
    public DateOnly LastGraceDay { get; init; } = LicenseView.LastGraceDay;

    public const int GraceDays = 30;

    private readonly ILocalOptions _options;
    private readonly IClock _clock;
    private readonly Func<LicenseClient>? _online;
    /// <summary>
    /// Holds 1 while a silent check runs. It is swapped atomically, so an overlapping call returns
    /// false instead of running a second check.
    /// </summary>
    private int _checking;

    public LocalLicensing(
        ILocalOptions options, IClock clock, IReadOnlyList<string> keys,
        DeviceIdentity device, string version, Func<LicenseClient>? online, string face = "main")
    {
        Face = face;
        _options = options;
        _clock = clock;
        Keys = keys;
        Device = device;
        Version = version;
        _online = online;
    }

    public IReadOnlyList<string> Keys { get; }
    public DeviceIdentity Device { get; }
    public string Version { get; }

    /// <summary>A check went through; what the license says may have changed.</summary>
    public event Action? Changed;

    /// <summary>Which edition running over this installation: the main one or the warehouse.</summary>
    public string Face { get; }

    private bool IsWarehouse => Face == "warehouse";

    public CoverUpload UploadCover(string name, byte[] jpeg)
        => (_online ?? throw new DomainException(Texts.Get("Covers.Unreachable"))).Invoke()
            .UploadCover(State, Device, name, jpeg);

    public LicenseState State => LicenseState.FromJson(
        this.IsWarehouse ? _options.Current.WarehouseLicensing : _options.Current.Licensing);

    /// <summary>The warehouse edition may keep working only while covered.</summary>
    public bool WarehouseLicensed
    {
        get { var view = View; return view is not null && view.IsActivated && view.WarehouseDevices > 0; }
    }

    public LicenseView View => LicenseView.Evaluate(this.State, _clock.UtcNow, Keys, Device, LastGraceDay);

    private void Save(LicenseState state)
    {
        // No one reads the clock backwards: 6 Jun in London followed by
        // 6 Jun in New York must not turn a valid key into an expired one.
        if (state.SeenUtc is { } seen && seen >= _clock.UtcNow) { }
        else state = state with { SeenUtc = _clock.UtcNow };
        // Each edition keeps its own licence record, so saving one leaves the other untouched.
        _options.Save(this.IsWarehouse
            ? _options.Current with { WarehouseLicensing = state.ToJson() }
            : _options.Current with { Licensing = state.ToJson() });
    }

    private DateOnly Today => DateOnly.FromDateTime(_clock.UtcNow);

    /// <summary>
    /// A database without any licence starts its days where they never ran
    /// out: the day it opens here, not the day it was written. Copying it,
    /// restoring it, or moving it to another machine cannot carry the
    /// deadline over.
    /// </summary>
    public void Opened()
    {
        var state = this.State;
        // The warehouse card starts nothing of its own.
        if (!this.IsWarehouse && state.Code is null && state.Server is null
            && state.GraceEndsOn is null)
            state = state with { GraceEndsOn = Today.AddDays(GraceDays) };
        // This saves even when nothing changed, so SeenUtc moves forward on every open.
        Save(state);
    }

    /// <summary>
    /// A run-time initialized in code (no migration file) receives the clock
    /// too: its database exists before anyone has opened the company.
    /// </summary>
    public void NewCompany()
    {
        var state = this.State;
        // Yesterday as the end means the trial is already over for a company created in code.
        // Because the field is now set, Opened will not grant fresh days later.
        if (state.GraceEndsOn is null)
            Save(state with { GraceEndsOn = Today.AddDays(-1) });
    }

    /// <summary>
    /// One round trip, nothing if it fails: previous view plus device's last
    /// resort. Only a signed answer is believed.
    /// </summary>
    public bool CheckSilently()
    {
        var online = _online;
        if (online is null || Interlocked.Exchange(ref _checking, 1) == 1) return false;
        try
        {
            var state = this.State;
            // Without a code or a stored certificate there is nothing to send, so no request is
            // made.
            if (state.Code is null && state.Server is null) return false;

            SignedLicense cert;
            try
            {
                // Known subscription: ask what it is.
                cert = state.Server is { } stored && state.Block is null
                    ? online().Check(stored, Device, Version)
                    // First contact or after refusal: give the code.
                    : online().Activate(state.Code!, Device, Version, this.Face);
                // A fresh signed answer clears any earlier block and its limit.
                Save(this.State with { Server = cert, Block = null, BlockLimit = null, BlockedUtc = null });
            }
            catch (LicenseException exception) when (exception.Failure is LicenseFailure.InvalidCode
                or LicenseFailure.Released or LicenseFailure.DeviceLimit
                or LicenseFailure.WarehouseLimit)
            {
                // refused, revoked, released: verify and block
                var block = exception.Failure switch
                {
                    LicenseFailure.Released => "released",
                    LicenseFailure.DeviceLimit or LicenseFailure.WarehouseLimit => "devices",
                    _ => "revoked",
                };
                // Dropping the certificate makes the next check send the code again through
                // Activate rather than Check.
                Save(this.State with { Block = block, BlockLimit = exception.Limit, BlockedUtc = _clock.UtcNow, Server = null });
            }
            catch (LicenseException) { return false; }   // network, time: nothing to say
            // Changed fires only after a save, whether the check succeeded or was refused. Network
            // and time failures return before it.
            this.Changed?.Invoke();
            return true;
        }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    /// <summary>
    /// The code the user typed: an offline code that verifies against the keys is kept as it is;
    /// any other code goes to the server, and only its signed answer is kept. A refusal surfaces
    /// as the LicenseException it came with, and nothing is saved.
    /// </summary>
    public void Activate(string code)
    {
        var text = (code ?? "").Trim();
        if (OfflineCodes.Read(text, Keys) is not null)
        {
            // A recorded block stays: only a signed server answer clears it.
            Save(this.State with { Code = text });
        }
        else
        {
            if (text.Length == 0 || _online is null)
                throw new LicenseException(LicenseFailure.InvalidCode, "Invalid code.");
            var cert = _online().Activate(text, Device, Version, this.Face);
            // An answer that no key verifies for this device is no answer: the block it would clear stays.
            if (LicenseCodec.VerifyFor(cert, Keys, Device) is null)
                throw new LicenseException(LicenseFailure.Server, "Unsigned answer.");
            Save(this.State with { Code = text, Server = cert, Block = null, BlockLimit = null, BlockedUtc = null });
        }
        this.Changed?.Invoke();
    }

    /// <summary>
    /// Gate for every mutation on every session.
    /// </summary>
    public ICommandGateway Gate(ICommandGateway inner) => new LicensedGateway(inner, () => this.View);

    private sealed class LicensedGateway(ICommandGateway inner, Func<LicenseView> view) : ICommandGateway
    {
        public object? Execute(ErpSession session, Delegate operation, object?[] args, Func<object?> local)
        {
            var license = view();
            // Expired and suspended map to their own failure, so callers can tell them apart from
            // a licence that is missing or blocked.
            if (!license.IsWritable) throw new CloudException(
                "Read only.",
                license.Condition is LicenseCondition.Expired or LicenseCondition.Suspended
                    ? CloudFailure.ReadOnly : CloudFailure.Unlicensed);
            // Only creating a user is counted, against active users. With a limit of 5 and 5
            // active, the next creation is refused.
            if (license.Users is { } limit && operation.Method.DeclaringType?.Name == "UserAdministration"
                && operation.Method.Name == "Create"
                && session.Users.All().Count(u => u.IsActive) >= limit)
                throw new CloudException("User limit.", CloudFailure.UsersLimit, limit);

            return inner.Execute(session, operation, args, local);
        }
    }
}
