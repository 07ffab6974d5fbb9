using System.Collections;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PublishingERP.Persistence;

/// <summary>
/// Records a read-only store's query results, so a client replica can be answered from memory
/// instead of from the server (ADR-079).
///
/// Only results are recorded: the writes a page would perform go to the server as commands
/// (ADR-079), which is what keeps local storage single — the server's.
/// </summary>
public sealed class QuerySnapshot
{
    private readonly Dictionary<string, SnapshotResult> _results = new(StringComparer.Ordinal);

    /// <summary>Number of recorded statements.</summary>
    public int Count => _results.Count;

    internal void Add(string key, SnapshotResult result) => _results[key] = result;

    internal SnapshotResult? Find(string key) => _results.GetValueOrDefault(key);

    /// <summary>
    /// A store that answers from this snapshot and never from anywhere else — for driving the
    /// captured population.
    /// </summary>
    public PostgresStore ReadOnlyStore() => new(() => new SnapshotConnection(this, null));

    /// <summary>
    /// A store that records into the returned snapshot and passes every query through to a
    /// server connection — for the run the snapshot is captured on.
    /// </summary>
    public static (PostgresStore Store, QuerySnapshot Snapshot) Recording(Func<DbConnection> connect)
    {
        var snapshot = new QuerySnapshot();
        return (new PostgresStore(() => new SnapshotConnection(snapshot, connect())), snapshot);
    }

    internal static string Key(string sql, DbParameterCollection parameters)
    {
        var key = new StringBuilder(sql.Trim());
        foreach (DbParameter parameter in parameters)
            key.Append('\u0001').Append(parameter.ParameterName).Append('=')
                .Append(ParameterText(parameter.Value));
        return key.ToString();
    }

    private static string? ParameterText(object? value) => value switch
    {
        string[] a => EncodeValue(a)!.ToJsonString(),
        DateTime t => t.ToString("o", CultureInfo.InvariantCulture),
        DateTimeOffset t => t.ToString("o", CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>The snapshot as a JSON document — one lightweight structure per statement.</summary>
    public string ToJson()
    {
        var root = new JsonObject();
        foreach (var (key, result) in _results)
        {
            root[key] = new JsonObject
            {
                ["columns"] = new JsonArray(result.Columns.Select(c => (JsonNode?)c).ToArray()),
                ["rows"] = new JsonArray(
                    result.Rows.Select(row => (JsonNode?)new JsonArray(row.Select(EncodeValue).ToArray()))
                          .ToArray()),
            };
        }
        return root.ToJsonString();
    }

    /// <summary>Load a snapshot from its JSON document.</summary>
    public static QuerySnapshot FromJson(string json)
    {
        var snapshot = new QuerySnapshot();
        var root = JsonNode.Parse(json)!.AsObject();
        foreach (var (key, node) in root)
        {
            var columns = node!["columns"]!.AsArray()
                .Select(c => c!.GetValue<string>()).ToArray();
            var rows = node["rows"]!.AsArray()
                .Select(row => row!.AsArray().Select(DecodeValue).ToArray()).ToList();
            snapshot.Add(key, new SnapshotResult(columns, rows));
        }
        return snapshot;
    }

    /// <summary>
    /// The update between this snapshot and a newer one, or <c>null</c> where there is none —
    /// an update carries only what changed: the statements added or re-recorded, and each
    /// result's changed middle between the rows shared at its start and its end. Applying it to
    /// an older snapshot and reading the newer back out is exact — ADR-079's update document.
    /// </summary>
    public JsonObject? Diff(QuerySnapshot newer)
    {
        var set = new JsonObject();
        foreach (var (key, result) in newer._results)
        {
            var rows = result.Rows.Select(RowText).ToArray();
            if (_results.TryGetValue(key, out var existing) && existing.Columns.SequenceEqual(result.Columns))
            {
                var old = existing.Rows.Select(RowText).ToArray();
                var prefix = 0;
                while (prefix < old.Length && prefix < rows.Length && old[prefix] == rows[prefix])
                    prefix++;
                if (prefix == old.Length && prefix == rows.Length)
                    continue;
                var suffix = 0;
                while (suffix < old.Length - prefix && suffix < rows.Length - prefix
                       && old[^(suffix + 1)] == rows[^(suffix + 1)])
                    suffix++;
                set[key] = DeltaEntry(result.Columns, prefix, suffix,
                    result.Rows.Skip(prefix).Take(rows.Length - prefix - suffix));
            }
            else
            {
                set[key] = DeltaEntry(result.Columns, 0, 0, result.Rows);
            }
        }
        var removed = _results.Keys.Where(k => !newer._results.ContainsKey(k))
            .Select(k => (JsonNode?)k).ToArray();
        if (set.Count == 0 && removed.Length == 0)
            return null;
        return new JsonObject { ["set"] = set, ["removed"] = new JsonArray(removed) };
    }

    internal static JsonObject DeltaEntry(string[] columns, int prefix, int suffix,
        IEnumerable<object?[]> rows) => new()
    {
        ["columns"] = new JsonArray(columns.Select(c => (JsonNode?)c).ToArray()),
        ["prefix"] = prefix, ["suffix"] = suffix,
        ["rows"] = new JsonArray(rows.Select(r =>
            (JsonNode?)new JsonArray(r.Select(EncodeValue).ToArray())).ToArray()),
    };

    /// <summary>
    /// Apply an update produced by <see cref="Diff"/>: overlay the changed results, splice each
    /// one's changed middle into the stored rows, drop the removed — exact, ADR-079.
    /// </summary>
    public void Apply(JsonObject delta)
    {
        foreach (JsonNode? removed in delta["removed"]!.AsArray())
            _results.Remove(removed!.GetValue<string>());
        foreach (var (key, node) in delta["set"]!.AsObject())
        {
            var columns = node!["columns"]!.AsArray().Select(c => c!.GetValue<string>()).ToArray();
            var prefix = node["prefix"]!.GetValue<int>();
            var suffix = node["suffix"]!.GetValue<int>();
            var middle = node["rows"]!.AsArray()
                .Select(row => row!.AsArray().Select(DecodeValue).ToArray()).ToList();
            var baseRows = _results.TryGetValue(key, out var existing) ? existing.Rows : [];
            if (prefix + suffix > baseRows.Count)
                throw new InvalidOperationException("Snapshot delta does not match this snapshot (ADR-079).");
            var rows = baseRows.Take(prefix).Concat(middle).Concat(baseRows.Skip(baseRows.Count - suffix))
                .ToList();
            _results[key] = new SnapshotResult(columns, rows);
        }
    }
    /// <summary>
    /// Replace everything with another snapshot's content — a client refreshing from the server
    /// wholesale instead of applying a delta.
    /// </summary>
    public void Load(QuerySnapshot other)
    {
        _results.Clear();
        foreach (var (key, result) in other._results)
            _results[key] = result;
    }

    /// <summary>
    /// A fingerprint of the recorded results — a replica checks its local store against the
    /// same recording's fingerprint (ADR-079).
    /// </summary>
    public string Fingerprint() => string.Join('\n', _results
        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
        .Select(kv => kv.Key + "\u0002" + string.Join(',', kv.Value.Columns) + "\u0002"
                      + string.Join('\u0003', kv.Value.Rows.Select(RowText))));

    /// <summary>
    /// The recording's shape — statement identities and result columns, never the data (ADR-079):
    /// a replica's data changes with every update it applies while its shape tracks the server's.
    /// </summary>
    public string ShapeFingerprint()
    {
        var text = string.Join('\n', _results.Keys.Select(k => k.Split('\u0001')[0]
            + "\u0002" + string.Join(',', _results[k].Columns)).Distinct().Order(StringComparer.Ordinal));
        // Line endings are normalised so the fingerprint is over content, not wire bytes.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n")));
        return Convert.ToHexString(digest)[..16];
    }

    private static string RowText(object?[] row) =>
        new JsonArray(row.Select(EncodeValue).ToArray()).ToJsonString();

    private static JsonNode? EncodeValue(object? value) => value switch
    {
        null or DBNull => null,
        string s => new JsonArray("s", s),
        decimal d => new JsonArray("d", d.ToString(CultureInfo.InvariantCulture)),
        short i => new JsonArray("i2", i),
        int i => new JsonArray("i4", i),
        long i => new JsonArray("i8", i),
        bool b => new JsonArray("b", b),
        double f => new JsonArray("f8", f.ToString("R", CultureInfo.InvariantCulture)),
        DateOnly d => new JsonArray("do", d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
        DateTime t => new JsonArray("dt", t.ToString("o", CultureInfo.InvariantCulture)),
        DateTimeOffset t => new JsonArray("dt", t.UtcDateTime.ToString("o", CultureInfo.InvariantCulture)),
        Guid g => new JsonArray("g", g.ToString()),
        string[] a => new JsonArray("sa", new JsonArray(a.Select(x => (JsonNode?)x).ToArray())),
        _ => throw new InvalidOperationException(
            "Snapshot cannot carry values of type " + value.GetType().Name + ".")
    };

    private static object? DecodeValue(JsonNode? node)
    {
        if (node is null) return null;
        var tagged = node.AsArray();
        return tagged[0]!.GetValue<string>() switch
        {
            "s" => tagged[1]!.GetValue<string>(),
            "d" => decimal.Parse(tagged[1]!.GetValue<string>(), CultureInfo.InvariantCulture),
            "i2" => tagged[1]!.GetValue<short>(),
            "i4" => tagged[1]!.GetValue<int>(),
            "i8" => tagged[1]!.GetValue<long>(),
            "b" => tagged[1]!.GetValue<bool>(),
            "f8" => double.Parse(tagged[1]!.GetValue<string>(), CultureInfo.InvariantCulture),
            "do" => DateOnly.ParseExact(tagged[1]!.GetValue<string>(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture),
            "dt" => DateTime.Parse(tagged[1]!.GetValue<string>(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind),
            "g" => Guid.Parse(tagged[1]!.GetValue<string>()),
            "sa" => tagged[1]!.AsArray().Select(x => x!.GetValue<string>()).ToArray(),
            var tag => throw new InvalidOperationException("Unknown snapshot value tag " + tag + ".")
        };
    }
}

internal sealed record SnapshotResult(string[] Columns, List<object?[]> Rows);

/// <summary>
/// Answers queries from a <see cref="QuerySnapshot"/> and refuses everything else's job: writes
/// belong on the server as commands, and a replica never opens a transaction (ADR-079).
/// </summary>
internal sealed class SnapshotConnection : DbConnection
{
    public const string ReadOnly = "Read-only replica: writes go to the server as commands (ADR-079).";
    private readonly QuerySnapshot _snapshot;
    private readonly DbConnection? _inner;
    private ConnectionState _state;

    public SnapshotConnection(QuerySnapshot snapshot, DbConnection? inner)
    {
        _snapshot = snapshot;
        _inner = inner;
    }

    internal QuerySnapshot Snapshot => _snapshot;
    internal DbConnection? Inner => _inner;

    [AllowNull]
    public override string ConnectionString { get => _inner?.ConnectionString ?? ""; set { } }

    public override string Database => _inner?.Database ?? "snapshot";
    public override string DataSource => _inner?.DataSource ?? "snapshot";
    public override string ServerVersion => _inner?.ServerVersion ?? "snapshot";
    public override ConnectionState State => _state;

    public override void Open()
    {
        _inner?.Open();
        _state = ConnectionState.Open;
    }

    public override void Close()
    {
        _inner?.Close();
        _state = ConnectionState.Closed;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner?.Dispose();
        _state = ConnectionState.Closed;
        base.Dispose(disposing);
    }

    public override void ChangeDatabase(string databaseName) =>
        throw new NotSupportedException();

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        throw new InvalidOperationException(ReadOnly);

    protected override DbCommand CreateDbCommand() => new SnapshotCommand(this);
}
