namespace PublishingERP.Presentation;

/// <summary>
/// Where the update manifest and the installers come from: the site over https in the program,
/// a fixed manifest in render mode.
/// </summary>
public interface IUpdateSource
{
    /// <summary>The manifest's address; an installer's <c>file</c> is resolved against it.</summary>
    Uri ManifestUri { get; }

    /// <summary>The manifest's text as served.</summary>
    Task<string> ReadManifestAsync(CancellationToken ct);

    /// <summary>Writes the file into <paramref name="target"/>, reporting the bytes written so far.</summary>
    Task DownloadAsync(Uri file, Stream target, IProgress<long>? progress, CancellationToken ct);
}
