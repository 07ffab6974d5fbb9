using System.Security.Cryptography;
using System.Text.Json;

namespace PublishingERP.Presentation;

/// <summary>
/// The licence code for a computer that cannot reach the licence server: "RQL" and then, in
/// groups of five letters and digits (base32), the terms it grants as JSON followed by the
/// issuer's signature over them. It is read the way <see cref="LicenseCodec.Verify"/> reads a
/// server's answer: ECDSA with SHA-256 against the public keys given, and the terms are decoded
/// only once a key has verified them. This side holds no key that can sign, so it cannot make a
/// code; it can only check one.
/// </summary>
public static class OfflineCodes
{
    public const string Prefix = "RQL";

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The code as it is compared and read: the letters and digits alone, upper-cased — the
    /// dashes and spaces it was written or pasted with dropped, and Arabic-Indic digits made
    /// Western.
    /// </summary>
    public static string Normalize(string code) =>
        new([.. Display.Western(code ?? "").Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant)]);

    /// <summary>
    /// The terms of a code that one of <paramref name="keys"/> signed; null for anything else —
    /// no code, a code of another kind (a cloud activation), one mistyped, or one whose
    /// signature does not verify.
    /// </summary>
    public static OfflineCode? Read(string? code, IReadOnlyList<string> keys)
    {
        if (code is null) return null;
        var text = Normalize(code);
        if (!text.StartsWith(Prefix, StringComparison.Ordinal) || FromBase32(text[Prefix.Length..]) is not { } bytes)
            return null;

        foreach (var pem in keys)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            // The signature closes the code, at the key's own fixed length (r and s side by side).
            var length = key.GetMaxSignatureSize(DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (bytes.Length <= length) continue;
            var terms = bytes.AsSpan(0, bytes.Length - length);
            var signature = bytes.AsSpan(bytes.Length - length);
            if (!key.VerifyData(terms, signature, HashAlgorithmName.SHA256)) continue;
            // Only verified terms are parsed; verified terms that do not parse are no code at all.
            try { return JsonSerializer.Deserialize<OfflineCode>(terms, LicenseCodec.Json); }
            catch (JsonException) { return null; }
        }
        return null;
    }

    /// <summary>RFC 4648 base32 without padding; null on a character outside it or bits left over.</summary>
    private static byte[]? FromBase32(string text)
    {
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in text)
        {
            var value = Alphabet.IndexOf(c);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        // What is left must be the zero padding of the last group, less than one byte.
        return buffer == 0 ? bytes.ToArray() : null;
    }
}
