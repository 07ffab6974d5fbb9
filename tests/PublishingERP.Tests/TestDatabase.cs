using Npgsql;
using PublishingERP.Persistence;

namespace PublishingERP.Tests;

/// <summary>
/// A database of its own on the server that PUBLISHINGERP_TEST_DB names (the local server when
/// unset), created and migrated under a unique name, and dropped with every other database it
/// named on Dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    private readonly List<string> _names = [];

    public TestDatabase()
    {
        Server = ServerAddress.Parse(Environment.GetEnvironmentVariable("PUBLISHINGERP_TEST_DB")
                                     ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres");
        Admin = new DatabaseAdmin(cs => new NpgsqlConnection(cs), Server, null) { ClearPools = NpgsqlConnection.ClearAllPools };
        Name = NewName();
        Store = Admin.EnsureDatabase(Name);
    }

    public ServerAddress Server { get; }
    public DatabaseAdmin Admin { get; }
    public string Name { get; }

    /// <summary>The store on this database, migrated to this build.</summary>
    public PostgresStore Store { get; }

    public string ConnectionString => Server.ConnectionString(Name);

    /// <summary>A further unique name (a restore target, say), dropped with this one.</summary>
    public string NewName()
    {
        var name = "erp_test_" + Guid.NewGuid().ToString("N")[..16];
        _names.Add(name);
        return name;
    }

    /// <summary>Runs one statement on this database as the test's own user.</summary>
    public void Execute(string sql)
    {
        using var c = new NpgsqlConnection(ConnectionString);
        c.Open();
        using var cmd = new NpgsqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        foreach (var name in _names) Admin.Drop(name);
    }
}
