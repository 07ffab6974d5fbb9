// A stand-in for the vendor's cloud service and licence server: starting it, in a test's process or as a program.

using System.Net;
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
        var address = new Uri(settings.Address);
        if (!(address.IsLoopback || IPAddress.TryParse(address.Host, out var ip) && IPAddress.IsLoopback(ip)))
            throw new ArgumentException("The stand-in listens on loopback only: " + settings.Address);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Scheme, host and port only: the rest could name further addresses (UseUrls splits on ';').
        builder.WebHost.UseUrls(address.GetLeftPart(UriPartial.Authority));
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
        return new CloudServer(app, state);
    }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}
