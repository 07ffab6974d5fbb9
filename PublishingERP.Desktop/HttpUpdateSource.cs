using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

/// <summary>The update feed over HTTPS: the manifest at its address, and the installer it names.</summary>
public sealed class HttpUpdateSource : IUpdateSource
{
    /// <summary>
    /// One client for the process; a download of the installer may take minutes, so no overall timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public HttpUpdateSource(Uri manifest) => ManifestUri = manifest;

    public Uri ManifestUri { get; }

    public async Task<string> ReadManifestAsync(CancellationToken ct)
    {
        // The manifest is small; a stalled feed must not hold the quiet check for ever.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        return await Http.GetStringAsync(ManifestUri, timeout.Token);
    }

    /// <summary>Copies the file into <paramref name="target"/>, reporting the bytes received so far.</summary>
    public async Task DownloadAsync(Uri file, Stream target, IProgress<long>? progress, CancellationToken ct)
    {
        using var response = await Http.GetAsync(file, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            progress?.Report(received);
        }
    }
}
