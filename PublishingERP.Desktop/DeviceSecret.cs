using System.Security.Cryptography;
using System.Text;

namespace PublishingERP.Desktop;

/// <summary>Seals a setting for this device with Windows' data protection, as DesktopLoginVault protects
/// saved logins; a sealed value carries a prefix, so a plain one written by an older copy can be told
/// apart and sealed. Null passes through.</summary>
public static class DeviceSecret
{
    private const string Prefix = "sealed:";

    /// <summary>
    /// If this entropy changes, every value already sealed fails to open and reads as absent.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PublishingERP.DeviceSecret.v1");

    public static bool IsPlain(string? value) => value is not null && !value.StartsWith(Prefix, StringComparison.Ordinal);

    public static string? Seal(string? value)
    {
        if (value is null)
            return null;
        var sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine);
        return Prefix + Convert.ToBase64String(sealedBytes);
    }

    /// <summary>A value sealed on another device, or damaged, opens as null: as if it had never been saved.</summary>
    public static string? Open(string? value)
    {
        if (value is null || IsPlain(value))
            return value;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value[Prefix.Length..]), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
