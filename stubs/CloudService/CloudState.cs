// A stand-in for the vendor's cloud service: what it keeps while it runs — the hosted companies,
// the signed-in sessions, the phone pairing codes and the stored covers.

using System.Collections.Concurrent;
using System.Security.Cryptography;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.CloudService;

/// <summary>One signed-in session: its company and its user, under a token of its own.</summary>
public sealed record CloudSession(HostedCompany Company, UserAccount User);

/// <summary>A phone pairing code: whose it is, until when, and the device that used it.</summary>
public sealed record PairCode(HostedCompany Company, DateTime ExpiresUtc, string? Device = null);

/// <summary>The server's records while it runs.</summary>
public sealed class CloudState
{
    /// <summary>How long a pairing code can be used.</summary>
    public const int PairSeconds = 60;

    private readonly ConcurrentDictionary<string, CloudSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, PairCode> _pairCodes = new(StringComparer.Ordinal);

    public CloudState(CloudSettings settings, IClock clock)
    {
        var server = ServerAddress.Parse(settings.ConnectionString);
        Clock = clock;
        Companies = settings.Companies.Select(c => new HostedCompany(c, server, clock)).ToList();
        Admin = new DatabaseAdmin(cs => new Npgsql.NpgsqlConnection(cs), server, null);
        CoversFolder = settings.CoversFolder ?? Path.Combine(Path.GetTempPath(), "PublishingERP.CloudService", "covers");
        Directory.CreateDirectory(CoversFolder);
    }

    public IClock Clock { get; }
    public IReadOnlyList<HostedCompany> Companies { get; }

    /// <summary>The project's own database administration, for the companies' backups.</summary>
    public DatabaseAdmin Admin { get; }

    public string CoversFolder { get; }

    /// <summary>Where covers are answered under, when the server was given an address for them.</summary>
    public string? CoversAddress { get; internal set; }

    public HostedCompany? ByActivation(string? activation)
        => Companies.FirstOrDefault(c => c.Activation == (activation ?? "").Trim().ToUpperInvariant());

    public HostedCompany? ByCode(string? code)
        => Companies.FirstOrDefault(c => c.Code == (code ?? "").Trim().ToUpperInvariant());

    /// <summary>
    /// The purchase check's record: a company's subscription counts as paid only after this is
    /// called. Nothing in the server calls it; it is there for an in-process test to record a purchase.
    /// </summary>
    public void RecordPurchase(string database) => Companies.Single(c => c.Database == database).Paid = true;

    public string Open(HostedCompany company, UserAccount user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _sessions[token] = new CloudSession(company, user);
        return token;
    }

    public CloudSession? Find(string? token) => token is null ? null : _sessions.GetValueOrDefault(token);

    public void Replace(string token, CloudSession session) => _sessions[token] = session;

    public void Close(string token) => _sessions.TryRemove(token, out _);

    public string IssuePairCode(HostedCompany company)
    {
        var code = RandomNumberGenerator.GetInt32(100_000_000).ToString("D8");
        _pairCodes[code] = new PairCode(company, Clock.UtcNow.AddSeconds(PairSeconds));
        return code;
    }

    public PairCode? FindPairCode(HostedCompany company, string code)
        => _pairCodes.TryGetValue(code, out var pair) && pair.Company == company ? pair : null;

    /// <summary>The phone's side: a device uses a code that is still valid and not used yet.</summary>
    public bool UsePairCode(string code, string device)
    {
        if (!_pairCodes.TryGetValue(code, out var pair) || pair.Device is not null || pair.ExpiresUtc < Clock.UtcNow) return false;
        return _pairCodes.TryUpdate(code, pair with { Device = device }, pair);
    }
}
