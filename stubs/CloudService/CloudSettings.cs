// A stand-in for the vendor's cloud service and licence server: its settings, given when it starts.

namespace PublishingERP.CloudService;

/// <summary>Where the stand-in listens, the PostgreSQL server it reaches, and the companies it hosts.</summary>
public sealed record CloudSettings
{
    /// <summary>The address it listens on; loopback only.</summary>
    public string Address { get; init; } = "http://127.0.0.1:5080";

    /// <summary>The PostgreSQL server that holds the hosted companies' databases (the database named here is not used).</summary>
    public string ConnectionString { get; init; } = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    /// <summary>Where uploaded covers are kept; a folder under the temporary folder when unset.</summary>
    public string? CoversFolder { get; init; }

    /// <summary>
    /// A second address, loopback only, that covers are answered under and served from (https, with a certificate made
    /// when it starts); unset, covers are answered under <see cref="Address"/>.
    /// </summary>
    public string? CoversAddress { get; init; }

    /// <summary>The server's own records of the companies it hosts.</summary>
    public IReadOnlyList<HostedCompanySettings> Companies { get; init; } = [];
}

/// <summary>One hosted company: its database on the server and the activation code the server issued for it.</summary>
public sealed record HostedCompanySettings
{
    public string Database { get; init; } = "";
    public string Activation { get; init; } = "";
}
