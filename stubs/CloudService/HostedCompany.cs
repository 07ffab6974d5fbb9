// A stand-in for the vendor's cloud service: one company it hosts, served from its own PostgreSQL database.

using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Npgsql;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;
using PublishingERP.Presentation;

namespace PublishingERP.CloudService;

/// <summary>
/// A hosted company: the one session every command runs on (LocalCommandGateway, as on a local PC),
/// the snapshot its replicas load, and the numbered deltas that keep them current (ADR-056/079).
/// </summary>
public sealed class HostedCompany
{
    private readonly object _sync = new();
    private readonly string _connectionString;
    private readonly IClock _clock;
    private readonly List<(long Version, JsonObject Delta)> _deltas = [];
    private QuerySnapshot _snapshot;
    private TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public HostedCompany(HostedCompanySettings settings, ServerAddress server, IClock clock)
    {
        Database = settings.Database;
        Activation = settings.Activation.Trim().ToUpperInvariant();
        _connectionString = server.ConnectionString(Database);
        _clock = clock;
        Session = ErpSession.Open(new PostgresStore(Connect), clock)
                  ?? throw new InvalidOperationException($"No company in the database {Database}.");
        _snapshot = Record();
    }

    public string Database { get; }

    /// <summary>The company code devices keep: the database name, upper-cased as CloudClient keeps it.</summary>
    public string Code => Database.ToUpperInvariant();

    /// <summary>The activation code the server issued for this company.</summary>
    public string Activation { get; }

    public string Name => Session.Kernel.CompanyName;

    /// <summary>The company's own session on the server; the replicas' commands run here.</summary>
    public ErpSession Session { get; }

    /// <summary>Whether the subscription is paid for; the purchase check answers unpaid until a purchase is recorded.</summary>
    public bool Paid { get; internal set; }

    public long Version { get { lock (_sync) return _version; } }
    private long _version;

    private NpgsqlConnection Connect() => new(_connectionString);

    /// <summary>The company's users as its database holds them.</summary>
    public IUserDirectory Users => Session.Users;

    /// <summary>Checks a user's password against the company's users (SignInService), on an audit context of its own.</summary>
    public UserAccount SignIn(string userId, string password)
        => new SignInService(Session.Users, new AuditContext(_clock)).SignIn(userId, password);

    /// <summary>The whole company as a replica loads it: what KernelLoader reads, recorded.</summary>
    public (string Snapshot, long Version) Snapshot()
    {
        lock (_sync) return (_snapshot.ToJson(), _version);
    }

    /// <summary>Decodes a command, runs it on the company's session as the actor (read-only while unpaid), and answers with its result and the deltas since <paramref name="since"/>.</summary>
    public JsonObject Execute(JsonObject command, UserAccount actor, long since)
    {
        lock (_sync)
        {
            var session = Session;
            session.CurrentUser = actor;
            session.Audit.SignIn(actor.UserId);
            // The actor's own rights guard the command, as the shell guards a local session.
            session.Audit.Guard = new PermissionGuard(actor);
            try
            {
                var (service, method, args) = CommandCodec.DecodeCommand(session, command, actor);
                var operation = method.CreateDelegate(Expression.GetDelegateType(
                    [.. method.GetParameters().Select(p => p.ParameterType), method.ReturnType]), service);
                object? result;
                // Unpaid, the command is refused inside the company's own transaction boundary, so the
                // refusal is logged as a rejected operation and reaches the replicas as a delta.
                if (!Paid)
                    session.Transaction.Run<object?>(SessionCommands.Ensure(method), () => throw new CloudException("Read only.", CloudFailure.ReadOnly));
                try { result = LocalCommandGateway.Instance.Execute(session, operation, args, () => operation.DynamicInvoke(args)); }
                catch (TargetInvocationException e) when (e.InnerException is { } inner)
                {
                    ExceptionDispatchInfo.Capture(inner).Throw();
                    throw;
                }
                Publish();
                var reply = Changes(since);
                reply["result"] = CommandCodec.EncodeResult(result);
                return reply;
            }
            catch
            {
                // A refused command may have touched the model before it failed: the database is the truth.
                session.Reload();
                Publish();
                throw;
            }
            finally
            {
                session.Audit.SignOut();
                session.CurrentUser = null;
            }
        }
    }

    /// <summary>Sets the user's own language in the company's users and returns the user as stored.</summary>
    public UserAccount SetOwnLanguage(UserAccount actor, string language)
    {
        lock (_sync) return UserPreferences.SetOwnLanguage(Session.Users, _clock, actor, language);
    }

    /// <summary>The version and every delta after <paramref name="since"/>; a replica ahead of the server is told to reload.</summary>
    public JsonObject Changes(long since)
    {
        lock (_sync)
        {
            var reply = new JsonObject
            {
                ["version"] = _version,
                ["deltas"] = new JsonArray(_deltas.Where(d => d.Version > since)
                    .Select(d => (JsonNode?)new JsonObject { ["version"] = d.Version, ["delta"] = d.Delta.DeepClone() }).ToArray())
            };
            if (since > _version) reply["reload"] = true;
            return reply;
        }
    }

    /// <summary>The long poll: answers as soon as there is something after <paramref name="since"/>, or when the wait runs out.</summary>
    public async Task<JsonObject> WaitForChanges(long since, TimeSpan wait, CancellationToken token)
    {
        Task changed;
        lock (_sync)
        {
            if (since != _version) return Changes(since);
            changed = _changed.Task;
        }
        try { await changed.WaitAsync(wait, token); }
        catch (TimeoutException) { }
        return Changes(since);
    }

    /// <summary>Records the company afresh; where it differs from the last recording, that difference is the next delta.</summary>
    private void Publish()
    {
        var newer = Record();
        var delta = _snapshot.Diff(newer);
        _snapshot = newer;
        if (delta is null) return;
        _version++;
        _deltas.Add((_version, delta));
        var changed = _changed;
        _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.SetResult();
    }

    private QuerySnapshot Record()
    {
        var (store, snapshot) = QuerySnapshot.Recording(Connect);
        var id = KernelLoader.SingleCompanyId(store)!;
        KernelLoader.Load(store, id, new AuditContext(_clock));
        return snapshot;
    }
}
