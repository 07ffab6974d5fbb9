// A stand-in for the vendor's cloud service and licence server: starting it, in a test's process or as a program.

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PublishingERP.Domain;

namespace PublishingERP.CloudService;

/// <summary>The running stand-in: its address on loopback and its records.</summary>
public sealed class CloudServer : IDisposable
{
    private CloudServer(WebApplication app, CloudState state)
    {
        App = app;
        State = state;
        Address = new Uri(app.Urls.First().TrimEnd('/') + "/");
    }

    public WebApplication App { get; }
    public CloudState State { get; }

    /// <summary>The base address a CloudClient or LicenseClient is given (CloudUrl).</summary>
    public Uri Address { get; }

    /// <summary>Opens the hosted companies and starts listening; an address with port 0 takes a free port.</summary>
    public static CloudServer Start(CloudSettings settings, IClock? clock = null)
    {
        // Scheme, host and port only: the rest could name further addresses (UseUrls splits on ';').
        var urls = new[] { settings.Address, settings.CoversAddress }.OfType<string>().Select(given =>
        {
            var address = new Uri(given);
            if (!(address.IsLoopback || IPAddress.TryParse(address.Host, out var ip) && IPAddress.IsLoopback(ip)))
                throw new ArgumentException("The stand-in listens on loopback only: " + given);
            return address.GetLeftPart(UriPartial.Authority);
        }).ToArray();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(urls);
        builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(kestrel =>
            kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate ??= SelfSigned()));
        var app = builder.Build();
        var state = new CloudState(settings, clock ?? new SystemClock());
        CloudEndpoints.Map(app, state);
        LicenseEndpoints.Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        // Kestrel also takes endpoints from its own settings (environment, appsettings.json): any that is not loopback stops it.
        if (app.Urls.FirstOrDefault(u => !(Uri.TryCreate(u, UriKind.Absolute, out var bound) && bound.IsLoopback)) is { } open)
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
            throw new ArgumentException("The stand-in listens on loopback only: " + open);
        }
        // Kestrel binds in the order given, so a covers address is the second one, with its port if 0 was asked for.
        state.CoversAddress = app.Urls.Skip(1).FirstOrDefault();
        return new CloudServer(app, state);
    }

    /// <summary>The certificate an https address is served with: made for loopback when it starts, and trusted by nobody.</summary>
    private static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}
