// A stand-in for the vendor's cloud service and licence server, run as a program.
// Settings on the command line, e.g.
//   --Address http://127.0.0.1:5080 --ConnectionString "Host=127.0.0.1;Username=postgres;Password=postgres"
//   --Companies:0:Database publishing_erp --Companies:0:Activation RQ7F3K9M2P

namespace PublishingERP.CloudService;

public static class Program
{
    public static void Main(string[] args)
    {
        var settings = new ConfigurationBuilder().AddCommandLine(args).Build().Get<CloudSettings>() ?? new CloudSettings();
        using var server = CloudServer.Start(settings);
        Console.WriteLine($"Cloud stand-in on {server.Address} hosting {string.Join(", ", server.State.Companies.Select(c => c.Database))}.");
        server.App.WaitForShutdown();
    }
}
