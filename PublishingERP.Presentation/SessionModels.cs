using System.Text;
using System.Text.Json;

using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Languages offered on the menu.</summary>
public static class LanguageChoices
{
    /// <summary>
    /// A new array on each read; each name is fetched in its own language, so a speaker can find it
    /// whatever language the interface is in.
    /// </summary>
    public static IReadOnlyList<Choice<string>> All => new[]
    {
        new Choice<string>("ar", Texts.In("ar", "Lang.Name")),
        new Choice<string>("en", Texts.In("en", "Lang.Name")),
    };
}

/// <summary>The screen where a workstation waits to be licensed. Two ways out: a code that activates this device, or continuing on without
/// one where that is allowed.</summary>
public sealed class LocalActivationViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    private readonly WorkspaceViewModel _returnTo;
    private string _code = "";

    /// <param name="returnTo">Where to go once licensed.</param>
    internal LocalActivationViewModel(ShellViewModel shell, string info, WorkspaceViewModel returnTo, string notice = null)
    {
        _shell = shell;
        _returnTo = returnTo;
        Info = info;
        Error = notice;
        Submit = new RelayCommand(DoSubmit);
        Continue = new RelayCommand(DoContinue);
    }

    public string ActivationCode { get => _code; set => Set(ref _code, value ?? ""); }

    public RelayCommand Submit { get; }
    public RelayCommand Continue { get; }

    /// <summary>
    /// Continuing is always possible when returning to a workspace; otherwise it is blocked while
    /// the shell reports the warehouse as blocked.
    /// </summary>
    public bool CanContinue => _returnTo is not null || !_shell.WarehouseBlocked;

    /// <summary>Switching to the cloud is offered only where a cloud provider exists and this screen cannot otherwise be left.</summary>
    public bool CanUseCloud => !CanContinue && _shell.CloudFactory is not null;

    /// <summary>
    /// A new command is built on each read.
    /// </summary>
    public RelayCommand UseCloud => new(() => Attempt(() => _shell.ChooseMode("cloud")));

    public string ContinueText
    {
        get
        {
            if (_returnTo is not null) return Texts.Get("License.Back");
            var lic = _shell.Licensing?.View;
            // Without licensing information, or outside the grace period, continuing means
            // read-only use.
            if (lic is null || lic.Condition != LicenseCondition.Grace)
                return Texts.Get("License.ContinueReadOnly");
            var days = lic.GraceDaysLeft;
            // Ten days or fewer get wording for 0, 1 and 2 days and a few-days form above that;
            // more than ten use the many-days wording.
            if (days <= 10) return days switch
            {
                0 => Texts.Get("License.Later.Last"),
                1 => Texts.Get("License.Later.One"),
                2 => Texts.Get("License.Later.Two"),
                _ => Texts.Format("License.Later.Few", days),
            };
            return Texts.Format("License.Later.Many", days);
        }
    }

    private void DoSubmit()
    {
        // Earlier messages are cleared so that only the outcome of this attempt is shown.
        Error = null;
        Info = null;
        // Without a licensing service the submit does nothing and shows nothing.
        if (_shell.Licensing is not { } l) return;
        try { l.Activate(ActivationCode); }
        catch (LicenseException e) { Error = e.Display; return; }
        _shell.LocalActivated(_returnTo);
    }

    private void DoContinue() => _shell.LeaveActivation(_returnTo);
}

/// <summary>The statuses a subscription can have; only trial and active are writable.</summary>
public static class SubscriptionStatus
{
    public const string Trial = "trial";
    public const string Active = "active";
    public const string Suspended = "suspended";
    public const string Expired = "expired";

    /// <summary>
    /// Suspended, expired and any unknown or null status are all read-only; the comparison is exact
    /// and case-sensitive.
    /// </summary>
    public static bool IsWritable(string status) => status is Trial or Active;
}

/// <summary>The facts a workstation reports about itself. Each identifier is kept only as a hash, never as the raw machine GUID or network
/// address.</summary>
/// <remarks>Each factor is hashed separately rather than combined before hashing, so that two devices sharing one factor, such as a machine
/// GUID from a shared image, can still be told apart by the others.</remarks>
public sealed record DeviceIdentity(string Machine, string Mac, string Install, string Name)
{
    public static DeviceIdentity From(string? machineGuid, string? macAddress, string? installId, string? name)
        => new(Hash(machineGuid), Hash(macAddress), Hash(installId), (name ?? "").Trim());

    private static string? Hash(string? value)
    {
        // Trimming and upper-casing make differently written forms of one identifier, such as MAC
        // letters in either case, give the same hash.
        var v = (value ?? "").Trim().ToUpperInvariant();
        // A blank factor becomes null, and Same never counts a null as a match.
        if (v.Length == 0) return null;
        // The fixed prefix separates these hashes from a plain SHA-256 of the same value; changing
        // it makes every stored identity stop matching.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("briderix-device-v1|" + v))).ToLowerInvariant();
    }

    /// <returns>How many of the three factors agree, counting only factors both sides have.</returns>
    public int Matches(DeviceIdentity other)
        => Same(Machine, other.Machine) + Same(Mac, other.Mac) + Same(Install, other.Install);

    private static int Same(string? a, string? b) => a is not null && a == b ? 1 : 0;

    /// <summary>Two of the three factors must agree. An install id alone is accepted only when neither side has any other factor, as with a
    /// browser that has no machine GUID and no network address.</summary>
    public bool IsSameDevice(DeviceIdentity other)
        => Matches(other) >= 2 || (IsBrowser && other.IsBrowser && Same(Install, other.Install) == 1);

    /// <summary>
    /// A record with only an install id counts as a browser; that lets a single matching factor be
    /// enough.
    /// </summary>
    public bool IsBrowser => Machine is null && Mac is null && Install is not null;

    public System.Text.Json.Nodes.JsonObject ToJson() => new()
        { ["machine"] = Machine, ["mac"] = Mac, ["install"] = Install, ["name"] = Name };

    public static DeviceIdentity? FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject o) return null;
        // A missing key or a JSON null gives a null factor; a value that is not a string throws
        // instead.
        return new DeviceIdentity(o["machine"]?.GetValue<string>(), o["mac"]?.GetValue<string>(),
            o["install"]?.GetValue<string>(), o["name"]?.GetValue<string>() ?? "");
    }
}
