using System.Text.Json;

namespace PublishingERP.Presentation;

/// <summary>
/// What this computer remembers of its licence, kept as JSON in its own settings: the code that
/// was entered, the last signed answer from the licence server, a refusal that stands until a
/// check clears it, the end of the trial, and the latest time the clock was seen. Nothing in it is
/// believed without its signature: <see cref="LicenseView.Evaluate"/> verifies the code and the
/// answer each time it reads them.
/// </summary>
public sealed record LicenseState
{
    /// <summary>The activation or offline code as entered.</summary>
    public string? Code { get; init; }

    /// <summary>The server's last signed answer for this device.</summary>
    public SignedLicense? Server { get; init; }

    /// <summary>"released", "devices" or "revoked": the refusal that stands; null when none does.</summary>
    public string? Block { get; init; }

    /// <summary>The count the server said was reached, with a "devices" refusal.</summary>
    public int? BlockLimit { get; init; }

    public DateTime? BlockedUtc { get; init; }

    /// <summary>The last day of the trial; null until a database was first opened here.</summary>
    public DateOnly? GraceEndsOn { get; init; }

    /// <summary>The latest time this computer's clock was seen, so a clock put back changes nothing.</summary>
    public DateTime? SeenUtc { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, LicenseCodec.Json);

    /// <summary>
    /// Nothing stored reads as a state with nothing in it — no code, no answer, no trial begun —
    /// and so does a record that no longer parses: it gives no more than having none.
    /// </summary>
    public static LicenseState FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new LicenseState();
        try { return JsonSerializer.Deserialize<LicenseState>(json, LicenseCodec.Json) ?? new LicenseState(); }
        catch (JsonException) { return new LicenseState(); }
    }
}
