using System.Data.Common;

namespace PublishingERP.Persistence;

/// <summary>
/// Server, credentials and database of a PostgreSQL connection, read from a connection string
/// and written back into one, optionally for another database.
/// </summary>
public sealed record ServerAddress(string Host, int Port, string User, string Password, string Database)
{
    /// <summary>
    /// Keys are read in the order listed, so "Host" wins over "Server" and "Username" over "User
    /// ID" and "User"; any key that is missing falls back to the local defaults, and a port that
    /// does not parse becomes 5432.
    /// </summary>
    public static ServerAddress Parse(string connectionString)
    {
        var b = new DbConnectionStringBuilder { ConnectionString = connectionString };
        string? Get(params string[] keys) => keys
            .Select(k => b.TryGetValue(k, out var v) ? v?.ToString() : null)
            .FirstOrDefault(v => v is not null);
        return new(
            Get("Host", "Server") ?? "localhost",
            int.TryParse(Get("Port"), out var p) ? p : 5432,
            Get("Username", "User ID", "User") ?? "postgres",
            Get("Password"),
            Get("Database") ?? "postgres");
    }

    /// <summary>The same connection string with a different database.</summary>
    public string ConnectionString(string? database = null)
    {
        // The output always uses the canonical key names, whatever aliases the input string used.
        var b = new DbConnectionStringBuilder
        {
            ["Host"] = Host,
            ["Port"] = Port,
            ["Username"] = User,
            ["Database"] = database ?? Database,
        };
        // A null password is left out of the string entirely rather than written as an empty
        // value.
        if (Password is not null) b["Password"] = Password;
        return b.ConnectionString;
    }
}
