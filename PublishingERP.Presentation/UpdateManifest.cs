namespace PublishingERP.Presentation;

/// <summary>
/// One released version as the update manifest states it: the installer's file (relative to the
/// manifest), its sha256 and size in bytes, the day it was published and what it brings.
/// </summary>
public sealed record UpdateManifest(
    Version Version,
    string File,
    string Sha256,
    long Size,
    DateOnly? Published,
    IReadOnlyList<string> Notes)
{
    /// <summary>Whether one of the manifest keys verified the manifest this came from; only then is
    /// its installer downloaded.</summary>
    public bool IsSigned { get; init; }
}
