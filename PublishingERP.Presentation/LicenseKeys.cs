/*
 * Holds the production PEM public keys as a read-only list, the form in which license checks here
 * receive their keys.
 */
namespace PublishingERP.Presentation;

public static class LicenseKeys
{
    public static IReadOnlyList<string> Production { get; } = new[]
    {
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEysRw4u83ebt0qXNdMXkgMbxO6G4o
        mRcVkaxk65YFMg+tqb/kys0jcORugm6LWT+Zj+3qTV0MgaPpYOm4JYiGuw==
        -----END PUBLIC KEY-----
        """,
    };
}
