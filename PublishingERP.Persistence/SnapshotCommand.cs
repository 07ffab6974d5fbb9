using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using Npgsql;

namespace PublishingERP.Persistence;

/// <summary>
/// The command of a <see cref="SnapshotConnection"/>. Recording, it runs each query on the server
/// connection and keeps the result under the statement and its parameters; on a replica it answers
/// the same statement from the snapshot and nothing else. Writes are refused either way
/// (ADR-079): they go to the server as commands.
/// </summary>
internal sealed class SnapshotCommand : DbCommand
{
    private readonly SnapshotConnection _connection;

    /// <summary>
    /// Holds the text and parameters: the server connection's own command when recording, a
    /// detached one on a replica.
    /// </summary>
    private readonly DbCommand _command;

    public SnapshotCommand(SnapshotConnection connection)
    {
        _connection = connection;
        _command = connection.Inner?.CreateCommand() ?? new NpgsqlCommand();
    }

    [AllowNull]
    public override string CommandText { get => _command.CommandText; set => _command.CommandText = value; }
    public override int CommandTimeout { get => _command.CommandTimeout; set => _command.CommandTimeout = value; }
    public override CommandType CommandType { get => _command.CommandType; set => _command.CommandType = value; }
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }

    protected override DbConnection? DbConnection { get => _connection; set { } }
    protected override DbParameterCollection DbParameterCollection => _command.Parameters;

    /// <summary>A replica never opens a transaction, so there is none to join.</summary>
    protected override DbTransaction? DbTransaction
    {
        get => null;
        set { if (value is not null) throw new InvalidOperationException(SnapshotConnection.ReadOnly); }
    }

    public override void Cancel() => _command.Cancel();
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => _command.CreateParameter();

    public override int ExecuteNonQuery() => throw new InvalidOperationException(SnapshotConnection.ReadOnly);

    public override object? ExecuteScalar()
    {
        var result = Result();
        return result.Rows.Count == 0 || result.Columns.Length == 0 ? null : result.Rows[0][0] ?? DBNull.Value;
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var result = Result();
        var table = new DataTable();
        foreach (var column in result.Columns) table.Columns.Add(column, typeof(object));
        foreach (var row in result.Rows) table.Rows.Add(row.Select(v => v ?? DBNull.Value).ToArray());
        return table.CreateDataReader();
    }

    /// <summary>
    /// The statement's result: read from the server and recorded when recording, otherwise the
    /// recorded one; a statement never recorded has no answer on a replica.
    /// </summary>
    private SnapshotResult Result()
    {
        var key = QuerySnapshot.Key(CommandText, Parameters);
        if (_connection.Inner is null)
            return _connection.Snapshot.Find(key)
                   ?? throw new InvalidOperationException("Statement not in the snapshot (ADR-079): " + CommandText.Trim());
        using var reader = _command.ExecuteReader();
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new List<object?[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount)
                .Select(i => reader.IsDBNull(i) ? null : Value(reader, i)).ToArray());
        var result = new SnapshotResult(columns, rows);
        _connection.Snapshot.Add(key, result);
        return result;
    }

    /// <summary>
    /// A date column is kept as the DateOnly the loader reads it as; the provider's plain value
    /// for it would be a DateTime.
    /// </summary>
    private static object Value(DbDataReader reader, int i) =>
        reader.GetDataTypeName(i) == "date" ? reader.GetFieldValue<DateOnly>(i) : reader.GetValue(i);
}
