using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PublishingERP.Persistence;

/// <summary>
/// Administration of the PostgreSQL server: creating, migrating, renaming and dropping databases,
/// setting up the application's restricted role, and backing up and restoring through the
/// PostgreSQL tools.
/// </summary>
public sealed class DatabaseAdmin
{
    // The whole of the application's privilege: connect to the named database and select, insert,
    // update, delete there, and nothing else — in particular, no role creation, no table creation.
    public const string AppRole = "briderix_app";

    // Where the role's password is kept; the schema is closed to public.
    private const string SecretSchema = "briderix_admin";

    private readonly Func<string, DbConnection> _connect;
    private readonly ServerAddress _server;
    private readonly string? _toolsDir;

    public DatabaseAdmin(Func<string, DbConnection> connect, ServerAddress server, string? toolsDir)
    {
        _connect = connect;
        _server = server;
        _toolsDir = toolsDir;
    }

    public ServerAddress Server => _server;

    /// <summary>
    /// Whether this application is using the restricted role already — the flag the startup report
    /// needs, distinct from "was able to" which is what <see cref="IsSuperuser"/> answers.
    /// </summary>
    public bool IsAppRole => string.Equals(_server.User, AppRole, StringComparison.OrdinalIgnoreCase);
    
    /// <summary>
    /// Whether the connection's current user is a superuser.
    /// </summary>
    public bool IsSuperuser()
    {
        using var c = OpenMaintenance();
        return Db.Scalar(c, null, "select rolsuper from pg_roles where rolname = current_user") is true;
    }

    /// <summary>
    /// Whether the store is ready for the application to use under the restricted role: the
    /// catalogue exists and carries every migration this build knows, and there is no table the
    /// role cannot read and change. Checked rather than assumed, because the same database is
    /// usually worked on as a superuser first, and an overstated answer would send the next start
    /// against a table no one may write to.
    /// </summary>
    public bool ReadyForAppRole(string database)
    {
        // The name is validated before any query, so a bad name throws instead of returning false.
        ValidateName(database);
        try
        {
            if (!Exists(database)) return false;
            using var c = _connect(_server.ConnectionString(database));
            c.Open();
            // An empty schema_migrations table counts as version 0. If the table is missing, the
            // DbException is caught and the answer is false.
            var applied = Convert.ToInt32(Db.Scalar(c, null, "select coalesce(max(version), 0) from schema_migrations") ?? 0);
            var known = SchemaMigrator.Available();
            // known[^1] is taken to be the highest version, which assumes Available() returns the
            // migrations in ascending order.
            if (applied < known[^1].Version) return false;
            // The has_table_privilege checks are made for the restricted role, whoever is
            // connected. Only ordinary and partitioned tables in public are counted.
            var blocked = Convert.ToInt64(Db.Scalar(c, null, """
                select count(*) from pg_class t join pg_namespace n on n.oid = t.relnamespace
                 where n.nspname = 'public' and t.relkind in ('r', 'p')
                   and not (has_table_privilege(@r, t.oid, 'select') and has_table_privilege(@r, t.oid, 'insert')
                        and has_table_privilege(@r, t.oid, 'update') and has_table_privilege(@r, t.oid, 'delete'))
                """, ("r", AppRole)) ?? 0);
            return blocked == 0;
        }
        catch (DbException) { return false; }
    }

    /// <summary>
    /// Makes <see cref="AppRole"/> exist and able to work with the database, and returns the settings
    /// to connect as it. The password is kept in the secret schema and reused on later calls.
    /// The grants are the whole of its privilege — connect, use the schema, select/insert/update/
    /// delete on the tables, use the sequences — and creating in the public schema is revoked.
    /// </summary>
    public ServerAddress EnsureAppRole(string database)
    {
        ValidateName(database);
        using var c = _connect(_server.ConnectionString(database));
        c.Open();
        using var t = c.BeginTransaction();
        Db.Execute(c, t, $"create schema if not exists {SecretSchema}");
        Db.Execute(c, t, $"revoke all on schema {SecretSchema} from public");
        Db.Execute(c, t, $"create table if not exists {SecretSchema}.app_role (id int primary key check (id = 1), password text not null)");
        var kept = Db.Scalar(c, t, $"select password from {SecretSchema}.app_role where id = 1") as string;
        // A kept password is reused only if it is exactly 32 letters and digits. That check is
        // what lets it be spliced into the role statement below, which cannot take a parameter.
        var password = kept is not null && Regex.IsMatch(kept, "^[A-Za-z0-9]{32}$") ? kept : NewPassword();

        // CREATE ROLE has no IF NOT EXISTS, so the verb is picked from pg_roles. On a later call
        // ALTER resets the password to the same kept value.
        var create = Db.Scalar(c, t, "select 1 from pg_roles where rolname = @r",
                ("r", AppRole)) is null
            ? "create" : "alter";
        // Login only: no superuser, database, role or replication attribute.
        Db.Execute(c, t, $"{create} role {AppRole} with login password '{password}' nosuperuser nocreatedb nocreaterole noreplication");
        Db.Execute(c, t, $"insert into {SecretSchema}.app_role (id, password) values (1, @p) on conflict (id) do update set password = excluded.password", ("p", password));

        // The database name is quoted here, so it must already have passed ValidateName.
        Db.Execute(c, t, $"grant connect, temporary on database \"{database}\" to {AppRole}");
        Db.Execute(c, t, $"grant usage on schema public to {AppRole}");
        Db.Execute(c, t, $"revoke create on schema public from public");
        // The grants cover only the tables and sequences that exist at this moment. A table made
        // by a later migration stays out of reach until this method runs again, which
        // ReadyForAppRole detects.
        Db.Execute(c, t, "grant select, insert, update, delete on all tables in schema public to " + AppRole);
        Db.Execute(c, t, "grant usage, select, update on all sequences in schema public to " + AppRole);
        t.Commit();
        // The returned database is "postgres", the maintenance database. Callers choose the
        // working database through ConnectionString(database).
        return _server with { User = AppRole, Password = password, Database = "postgres" };
    }

    /// <summary>
    /// The alphabet leaves out I, O, l, 0 and 1. Every character it produces also satisfies the
    /// reuse check above.
    /// </summary>
    private static string NewPassword() => new(RandomNumberGenerator.GetItems(
        "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789".AsSpan(), 32));

    /// <summary>The schema version recorded in the store, for the "the store needs upgrading" state.</summary>
    public int SchemaVersion(string database)
    {
        ValidateName(database);
        using var c = _connect(_server.ConnectionString(database));
        c.Open();
        return Convert.ToInt32(Db.Scalar(c, null, "select coalesce(max(version), 0) from schema_migrations") ?? 0);
    }

    /// <summary>The store in the named database, as it is; it is not migrated here.</summary>
    public PostgresStore StoreFor(string database)
    {
        var connectionString = _server.ConnectionString(database);
        return new PostgresStore(() => _connect(connectionString));
    }

    // ---------------------------------------------------------------------
    // Administration — each through the maintenance database.
    // ---------------------------------------------------------------------

    private DbConnection OpenMaintenance()
    {
        var c = _connect(_server.ConnectionString("postgres"));
        c.Open();
        return c;
    }

    public bool Exists(string database)
    {
        using var c = OpenMaintenance();
        return Db.Scalar(c, null, "select 1 from pg_database where datname = @n", ("n", database)) is not null;
    }

    /// <summary>Creates the database if it is not there already, and brings its tables to this build.</summary>
    public PostgresStore EnsureDatabase(string database)
    {
        ValidateName(database);
        // Checking and creating are two separate steps, so a concurrent create between them would
        // make the create statement fail.
        if (!Exists(database))
        {
            using var c = OpenMaintenance();
            // An explicit encoding: the maintenance database's may differ from the template's, and
            // template0 is the only template guaranteed to be empty of user tables.
            Db.Execute(c, null, $"create database \"{database}\" template template0 encoding 'UTF8'");
        }
        var store = StoreFor(database);
        store.Migrate();
        return store;
    }

    public Action? ClearPools { get; init; }

    public void Drop(string database)
    {
        ValidateName(database);
        // Pooled connections are cleared both before and after. Before, so idle pooled sessions do
        // not hold the database open; after, so no pool keeps connections to a database that is
        // gone.
        ClearPools?.Invoke();
        using var c = OpenMaintenance();
        // WITH (force) ends other sessions on the database, which requires PostgreSQL 13 or later.
        Db.Execute(c, null, $"drop database if exists \"{database}\" with (force)");
        ClearPools?.Invoke();
    }

    public void Rename(string database, string newName)
    {
        ValidateName(database);
        ValidateName(newName);
        ClearPools?.Invoke();
        using var c = OpenMaintenance();
        // Any other backend on the database would block the rename, so they are terminated first.
        // A client that reconnects in between can still make the rename fail.
        Db.Execute(c, null, "select pg_terminate_backend(pid) from pg_stat_activity where datname = @n and pid <> pg_backend_pid()", ("n", database));
        Db.Execute(c, null, $"alter database \"{database}\" rename to \"{newName}\"");
        ClearPools?.Invoke();
    }

    public void Backup(string database, string file)
    {
        ValidateName(database);
        // The secret schema is left out of the dump, so a restore carries no role password.
        // EnsureAppRole has to be run on the restored database again.
        Run("pg_dump", "--format=custom", "--no-owner", "--no-privileges", "--exclude-schema=briderix_admin", "--file", file, "--dbname", database);
        // An empty output file is treated as a failure even when pg_dump exits with 0.
        if (!File.Exists(file) || new FileInfo(file).Length == 0)
            throw new InvalidOperationException("لم يُنشأ ملف النسخة الاحتياطية.");
    }

    public PostgresStore Restore(string file, string newDatabase)
    {
        ValidateName(newDatabase);
        if (!File.Exists(file)) throw new FileNotFoundException("ملف النسخة الاحتياطية غير موجود.", file);
        // Restore only ever goes into a new database, so existing data is never overwritten.
        if (Exists(newDatabase)) throw new InvalidOperationException($"القاعدة {newDatabase} موجودة؛ الاستعادة في قاعدة جديدة فقط.");
        using (var c = OpenMaintenance())
            Db.Execute(c, null, $"create database \"{newDatabase}\" template template0 encoding 'UTF8'");
        // With --single-transaction, an error rolls back everything restored, but the freshly
        // created empty database stays behind.
        Run("pg_restore", "--no-owner", "--exit-on-error", "--single-transaction", "--dbname", newDatabase, file);
        return StoreFor(newDatabase);
    }

    /// <summary>
    /// Runs a PostgreSQL client tool against this server. The server and user are given as arguments;
    /// the password, when there is one, goes through PGPASSWORD rather than the command line.
    /// Without a tools directory the tool is looked up on the path.
    /// </summary>
    private void Run(string tool, params string[] args)
    {
        var file = _toolsDir is null ? tool : Path.Combine(_toolsDir, OperatingSystem.IsWindows() ? tool + ".exe" : tool);
        var psi = new ProcessStartInfo(file)
        {
            RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("--host"); psi.ArgumentList.Add(_server.Host);
        psi.ArgumentList.Add("--port"); psi.ArgumentList.Add($"{_server.Port}");
        psi.ArgumentList.Add("--username"); psi.ArgumentList.Add(_server.User);
        // --no-password makes the tool fail rather than stop and wait at a password prompt when
        // PGPASSWORD is absent.
        psi.ArgumentList.Add("--no-password");
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        if (_server.Password is not null)
            psi.Environment["PGPASSWORD"] = _server.Password;
        using var p = Process.Start(psi) ?? throw new InvalidOperationException($"تعذّر تشغيل {tool}.");
        // Stderr is read asynchronously while stdout is drained. If either pipe buffer fills while
        // the other is waited on, the process deadlocks.
        var stderr = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"{tool} انتهى بالرمز {p.ExitCode}: {stderr.Result.Trim()}");
    }

    private static void ValidateName(string database)
    {
        // The name is limited to 63 characters, PostgreSQL's identifier length, and to characters
        // that are safe inside double quotes. This is what allows names to be spliced into SQL.
        if (!Regex.IsMatch(database, "^[a-z][a-z0-9_]{0,62}$"))
            throw new ArgumentException("اسم القاعدة حروف لاتينية صغيرة وأرقام وشرطة سفلية.", nameof(database));
    }
}

internal static class Db
{
    public static DbCommand Command(DbConnection connection, DbTransaction? transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        var c = connection.CreateCommand();
        c.Transaction = transaction;
        c.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var p = c.CreateParameter();
            p.ParameterName = name;
            // A null value is sent as DBNull, because providers reject a plain null parameter
            // value.
            p.Value = value ?? DBNull.Value;
            c.Parameters.Add(p);
        }
        return c;
    }

    public static int Execute(this DbConnection c, DbTransaction? t, string sql, params (string Name, object? Value)[] ps)
    {
        using var cmd = Command(c, t, sql, ps);
        return cmd.ExecuteNonQuery();
    }

    public static object? Scalar(this DbConnection c, DbTransaction? t, string sql, params (string Name, object? Value)[] ps)
    {
        using var cmd = Command(c, t, sql, ps);
        var value = cmd.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    public static List<T> Query<T>(this DbConnection c, string sql, Func<DbDataReader, T> map, params (string Name, object? Value)[] ps)
    {
        using var cmd = Command(c, null, sql, ps);
        using var r = cmd.ExecuteReader();
        var rows = new List<T>();
        while (r.Read()) rows.Add(map(r));
        return rows;
    }

    public static string? NullableString(this DbDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    // Fixed-width columns come back padded to their declared length.
    public static string Str(this DbDataReader r, string column) => r.GetString(r.GetOrdinal(column)).TrimEnd();
    public static decimal Dec(this DbDataReader r, string column) => r.GetDecimal(r.GetOrdinal(column));
    public static long? NullableLong(this DbDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetInt64(i);
    }
    
    public static bool Bool(this DbDataReader r, string column) => r.GetBoolean(r.GetOrdinal(column));
    public static int Int(this DbDataReader r, string column) => r.GetInt32(r.GetOrdinal(column));
    public static long Long(this DbDataReader r, string column) => r.GetInt64(r.GetOrdinal(column));
    public static int? NullableInt(this DbDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetInt32(i);
    }
    public static decimal? NullableDec(this DbDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetDecimal(i);
    }
    public static DateTime? NullableUtc(this DbDataReader r, string column) =>
        r.IsDBNull(r.GetOrdinal(column)) ? null : r.Utc(column);

    public static DateOnly Date(this DbDataReader r, string column) => r.GetFieldValue<DateOnly>(r.GetOrdinal(column));
    public static DateOnly? NullableDate(this DbDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetFieldValue<DateOnly>(i);
    }
    public static DateTime Utc(this DbDataReader r, string column)
    {
        var v = r.GetFieldValue<DateTime>(r.GetOrdinal(column));
        // Rejects non-UTC kinds so that a timestamp column without a time zone is not silently
        // taken as UTC.
        if (v.Kind != DateTimeKind.Utc) throw new InvalidOperationException($"العمود {column} عاد بغير التوقيت العالمي ({v.Kind}).");
        return v;
    }

    /// <summary>Who and when, as a pair: null when no one is recorded.</summary>
    public static Domain.AuditStamp? Stamp(this DbDataReader r, string byColumn, string atColumn)
    {
        var by = r.NullableString(byColumn);
        return by is null ? null : new Domain.AuditStamp(by, r.Utc(atColumn));
    }
}
