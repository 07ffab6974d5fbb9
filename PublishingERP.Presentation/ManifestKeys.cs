namespace PublishingERP.Presentation;

/// <summary>
/// The public halves of the keys that sign the manifests. What stops a
/// counterfeit manifest is that the private half is not here: a reader who
/// is not holding it cannot forge what this accepts.
/// </summary>
public static class ManifestKeys
{
    /// <summary>
    /// Public halves only, in PEM form; a manifest passes if any key in this list verifies it.
    /// </summary>
    public static IReadOnlyList<string> Production { get; } =
    [
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEapxEPT6meJ4RFF7DpBf2K1HIh7PE\nWZZqRyA2V0CpBz/kUv3/8MUxbhADMSJHcJDO7VwHUrEzp8xwbZqlXHRRBg==\n-----END PUBLIC KEY-----"
    ];
}
