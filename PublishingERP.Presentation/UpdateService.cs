using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Asks the update site for a newer version and fetches its installer.
/// <para>
/// The manifest is <c>{version, file, sha256, size, published, notes[]}</c>, optionally with
/// <c>cloud</c> (where the cloud service now lives) and <c>faces</c> (a build of its own per face:
/// <c>{"pos": {file, sha256, size}}</c>). A signed manifest comes wrapped as
/// <c>{payload, signature}</c>, the way a licence does: the payload is the manifest in base64 and
/// the signature is ECDSA/SHA-256 over the payload's ASCII bytes, by one of the
/// <see cref="ManifestKeys"/>.
/// </para>
/// <para>
/// An unsigned manifest may still announce a version, but nothing it names is installed and its
/// cloud address is not taken; a signed one that no key verifies is not read at all.
/// </para>
/// </summary>
public sealed class UpdateService(IUpdateSource source, Version current, string downloadFolder, string? face,
    IReadOnlyList<string>? keys = null)
{
    private readonly IReadOnlyList<string> _keys = keys ?? ManifestKeys.Production;

    /// <summary>The running program's version.</summary>
    public Version Current { get; } = current;

    /// <summary>The cloud service's address from the last signed manifest that named one.</summary>
    public Uri? LatestCloud { get; private set; }

    /// <summary>
    /// The manifest of a version newer than <see cref="Current"/>, or null: none is newer, or this
    /// face (the main face takes the generic build) has no build of its own in it.
    /// </summary>
    public async Task<UpdateManifest?> CheckAsync(CancellationToken ct = default)
    {
        var node = JsonNode.Parse(await source.ReadManifestAsync(ct))!;
        var signed = false;
        if (node["payload"] is { } payload && node["signature"] is { } signature)
        {
            if (!Verify((string)payload!, (string)signature!)) return null;
            node = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String((string)payload!)))!;
            signed = true;
        }

        // A redeploy at a new address is news whether or not there is a newer version.
        if (signed && Uri.TryCreate((string?)node["cloud"], UriKind.Absolute, out var cloud)) LatestCloud = cloud;

        var build = face is null ? node : node["faces"]?[face];
        if (build is null) return null;
        var version = Version.Parse((string)node["version"]!);
        if (Full(version) <= Full(Current)) return null;

        return new UpdateManifest(version, (string)build["file"]!, (string)build["sha256"]!, (long)build["size"]!,
            DateOnly.TryParseExact((string?)node["published"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null,
            node["notes"]?.AsArray().Select(n => (string)n!).ToList() ?? [])
        { IsSigned = signed };
    }

    /// <summary>
    /// Downloads the installer into the download folder and returns its path once its size and
    /// sha256 are those the signed manifest states; anything else is deleted and refused.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateManifest update, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        if (!update.IsSigned) throw new DomainException(Texts.Get("Update.Unsigned"));

        Directory.CreateDirectory(downloadFolder);
        // Only the file's own name is kept, so a manifest cannot write outside the folder.
        var path = Path.Combine(downloadFolder, Path.GetFileName(update.File));
        var part = path + ".part";
        await using (var target = File.Create(part))
            await source.DownloadAsync(new Uri(source.ManifestUri, update.File), target, progress, ct);

        string? refusal = null;
        if (new FileInfo(part).Length != update.Size) refusal = Texts.Get("Update.SizeMismatch");
        else
        {
            await using var written = File.OpenRead(part);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(written, ct));
            if (!string.Equals(hash, update.Sha256, StringComparison.OrdinalIgnoreCase)) refusal = Texts.Get("Update.HashMismatch");
        }

        if (refusal is not null)
        {
            File.Delete(part);
            throw new DomainException(refusal);
        }

        File.Move(part, path, overwrite: true);
        return path;
    }

    /// <summary>Whether any of the keys verifies the signature over the payload's ASCII bytes.</summary>
    private bool Verify(string payload, string signature)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signature); }
        catch (FormatException) { return false; }

        var bytes = Encoding.ASCII.GetBytes(payload);
        foreach (var pem in _keys)
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            if (key.VerifyData(bytes, sig, HashAlgorithmName.SHA256)) return true;
        }

        return false;
    }

    /// <summary>Missing parts count as zero, so 1.1.140 and 1.1.140.0 are the same version.</summary>
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
