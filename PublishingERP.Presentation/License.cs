// ---------------------------------------------------------------------------
// License
//
// Not a symmetric key.  The verifier cannot sign, so this bundle — which the
// whole install ships inside — cannot make a key that is valid.  Only the
// signing key can.
// ---------------------------------------------------------------------------

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PublishingERP.Presentation;

/// <summary>
/// WarehouseDevices defaults to 0, so a payload without that field still deserialises.
/// </summary>
public sealed record License(
    long Subscription,
    string Subscriber,
    long Device,
    string DeviceMachine,
    string Status,
    DateOnly? EndsOn,
    int Devices,
    int Users,
    DateTime IssuedUtc,
    int WarehouseDevices = 0)
{
    /// <summary>
    /// Lapsed or suspended = read-only.
    /// An absent EndsOn cannot lapse.
    /// </summary>
    public bool IsWritable(DateOnly today) =>
        SubscriptionStatus.IsWritable(Status) && (EndsOn is null || today <= EndsOn.Value);
}

public sealed record SignedLicense(string Payload, string Signature)
{
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        ["payload"] = Payload,
        ["signature"] = Signature,
    };

    /// <summary>
    /// Both fields must be present. A missing one fails on the null-forgiving access instead of
    /// returning a partial licence.
    /// </summary>
    public static SignedLicense FromJson(System.Text.Json.Nodes.JsonNode node) => new(
        node["payload"]!.GetValue<string>(),
        node["signature"]!.GetValue<string>());
}

public static class LicenseCodec
{
    // Stable bytes.  The payload IS the wire form, so signing and verifying
    // the same string avoids any canonicalisation question entirely.
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Serialises the licence to a base64 payload and signs it with the
    /// private key.
    /// </summary>
    public static SignedLicense Sign(License license, ECDsa privateKey)
    {
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(license, Json));
        // The ASCII bytes of the base64 string are what get signed, not the JSON itself. Verify
        // must hash the very same string, so re-encoding the payload would break every existing
        // signature.
        var signature = privateKey.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256);
        return new(payload, Convert.ToBase64String(signature));
    }

    /// <summary>
    /// Which key verified it is not recorded anywhere.  Nothing downstream
    /// differs on the basis of it — a license signed by any of the given keys
    /// is exactly as good as one signed by another.
    /// </summary>
    public static License? Verify(SignedLicense signed, IEnumerable<string> publicKeysPem)
    {
        byte[] sig;
        // A malformed signature counts as an unverified licence and gives null rather than
        // throwing.
        try { sig = Convert.FromBase64String(signed.Signature); }
        catch (FormatException) { return null; }

        var bytes = Encoding.ASCII.GetBytes(signed.Payload);
        foreach (var pem in publicKeysPem)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            // A key that does not verify moves on to the next one. If no key verifies, the loop
            // falls through to null, and an empty key list always gives null.
            if (!key.VerifyData(bytes, sig, HashAlgorithmName.SHA256)) continue;
            // Only a payload whose signature checks out is decoded, so a forged payload is never
            // parsed. Once a key verifies, a payload that fails to decode returns null at once
            // rather than trying the remaining keys.
            try { return JsonSerializer.Deserialize<License>(Convert.FromBase64String(signed.Payload), Json); }
            catch (Exception ex) when (ex is JsonException or FormatException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Verifies AND checks the machine.  The client still reads DeviceMachine
    /// directly to explain the refusal — this is the same rule, not a second one.
    /// </summary>
    public static License? VerifyFor(SignedLicense signed, IEnumerable<string> publicKeysPem, DeviceIdentity device)
    {
        var license = Verify(signed, publicKeysPem);
        // A device with no machine value compares as the empty string, so it matches only a
        // licence whose DeviceMachine is also empty.
        return license is not null && license.DeviceMachine == (device.Machine ?? "") ? license : null;
    }
}
