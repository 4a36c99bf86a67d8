// Stand-in for the SqlSugar ORM (not served here): the client, its scope, the insert hook and
// transactions, over Microsoft.Data.Sqlite.
using System.Data;
using Microsoft.Data.Sqlite;

namespace SqlSugar;

public interface ISqlSugarClient
{
    AdoProvider Ado { get; }
    DbMaintenance DbMaintenance { get; }
    EntityMaintenance EntityMaintenance { get; }
    ISugarQueryable<T> Queryable<T>() where T : class, new();
    Insertable<T> Insertable<T>(T entity) where T : class, new();
    Insertable<T> Insertable<T>(List<T> entities) where T : class, new();
    Updateable<T> Updateable<T>() where T : class, new();
    Updateable<T> Updateable<T>(T entity) where T : class, new();
    Updateable<T> Updateable<T>(List<T> entities) where T : class, new();
    Deleteable<T> Deleteable<T>() where T : class, new();
}

/// <summary>
/// Opens a pooled connection for each command, or uses the transaction's connection while
/// <see cref="AdoProvider.UseTranAsync"/> runs in the same async flow.
/// </summary>
public class SqlSugarClient : ISqlSugarClient
{
    private readonly string _connectionString;

    public SqlSugarClient(ConnectionConfig config)
    {
        if (config.DbType != DbType.Sqlite)
        {
            throw new NotSupportedException($"Only SQLite is supported, not {config.DbType}.");
        }

        // e_sqlite3 has no encryption, so a password would make every open fail.
        var builder = new SqliteConnectionStringBuilder(config.ConnectionString);
        builder.Remove("Password");
        _connectionString = builder.ConnectionString;
        Ado = new AdoProvider(this);
        DbMaintenance = new DbMaintenance(this);
        CodeFirst = new CodeFirst(this);
    }

    public AopProvider Aop { get; } = new();
    public AdoProvider Ado { get; }
    public DbMaintenance DbMaintenance { get; }
    public CodeFirst CodeFirst { get; }
    public EntityMaintenance EntityMaintenance { get; } = new();

    /// <summary>
    /// Rows are loaded when the query runs and filtered, ordered and projected in memory.
    /// </summary>
    public ISugarQueryable<T> Queryable<T>() where T : class, new() => new SugarQueryable<T>(Load<T>);

    public Insertable<T> Insertable<T>(T entity) where T : class, new() => new(this, [entity]);
    public Insertable<T> Insertable<T>(List<T> entities) where T : class, new() => new(this, entities);
    public Updateable<T> Updateable<T>() where T : class, new() => new(this, null);
    public Updateable<T> Updateable<T>(T entity) where T : class, new() => new(this, [entity]);
    public Updateable<T> Updateable<T>(List<T> entities) where T : class, new() => new(this, entities);
    public Deleteable<T> Deleteable<T>() where T : class, new() => new(this);

    internal SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The transaction that <see cref="AdoProvider.UseTranAsync"/> has open in this async flow.
    /// </summary>
    internal AsyncLocal<SqliteTransaction?> Transaction { get; } = new();

    /// <summary>
    /// Runs one command. Outside a transaction a write gets its own, so a list is written whole or
    /// not at all.
    /// </summary>
    internal TResult Run<TResult>(Func<SqliteCommand, TResult> work, bool write)
    {
        var ambient = Transaction.Value;
        using var connection = ambient is null ? Open() : null;
        using var own = write ? connection?.BeginTransaction() : null;
        using var command = (connection ?? ambient!.Connection!).CreateCommand();
        command.Transaction = own ?? ambient;
        var result = work(command);
        own?.Commit();
        return result;
    }

    /// <summary>
    /// Runs the statement once for each row of values, bound as @p0, @p1, …; the values of a
    /// condition are bound as @w0, @w1, ….
    /// </summary>
    internal int Execute(string sql, IEnumerable<object?[]>? rows = null, object?[]? where = null) => Run(command =>
    {
        command.CommandText = sql;
        var count = 0;
        foreach (var values in rows ?? [[]])
        {
            command.Parameters.Clear();
            Bind(command, "@p", values);
            Bind(command, "@w", where ?? []);
            count += command.ExecuteNonQuery();
        }

        return count;
    }, write: true);

    internal TResult Read<TResult>(string sql, Func<SqliteDataReader, TResult> read, params object?[] values) => Run(command =>
    {
        command.CommandText = sql;
        Bind(command, "@p", values);
        using var reader = command.ExecuteReader();
        return read(reader);
    }, write: false);

    internal List<string> ReadNames(string sql, string table) => Read(sql, reader =>
    {
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }, table);

    /// <summary>
    /// Maps columns to properties by name, ignoring case; unknown columns are skipped and NULL
    /// leaves the property's default.
    /// </summary>
    private List<T> Load<T>() where T : class, new()
    {
        var entity = EntityInfo.Of(typeof(T));
        return Read($"SELECT * FROM [{entity.TableName}]", reader =>
        {
            var columns = Enumerable.Range(0, reader.FieldCount)
                .Select(i => entity.Columns.FirstOrDefault(c => string.Equals(c.PropertyInfo.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            var rows = new List<T>();
            while (reader.Read())
            {
                var row = new T();
                for (var i = 0; i < columns.Length; i++)
                {
                    if (columns[i] is { } column && !reader.IsDBNull(i))
                    {
                        column.PropertyInfo.SetValue(row, EntityColumnInfo.FromDb(reader.GetValue(i), column.PropertyInfo.PropertyType));
                    }
                }

                rows.Add(row);
            }

            return rows;
        });
    }

    private static void Bind(SqliteCommand command, string prefix, object?[] values)
    {
        for (var i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue(prefix + i, values[i] ?? DBNull.Value);
        }
    }
}

/// <summary>
/// The scope hands itself to the configuration action, where the caller sets its hooks.
/// </summary>
public sealed class SqlSugarScope : SqlSugarClient
{
    public SqlSugarScope(ConnectionConfig config, Action<SqlSugarClient> configAction) : base(config)
    {
        configAction(this);
    }
}

public sealed class AopProvider
{
    /// <summary>
    /// Called for every column of every entity of an object insert, before the row is written.
    /// </summary>
    public Action<object?, DataFilterModel>? DataExecuting { get; set; }
}

public enum DataFilterType
{
    InsertByObject
}

public sealed class DataFilterModel
{
    private readonly object _entity;

    internal DataFilterModel(EntityColumnInfo column, object entity)
    {
        EntityColumnInfo = column;
        _entity = entity;
    }

    public DataFilterType OperationType => DataFilterType.InsertByObject;
    public EntityColumnInfo EntityColumnInfo { get; }

    /// <summary>
    /// Sets the entity's property, so the new value is the one written.
    /// </summary>
    public void SetValue(object value) => EntityColumnInfo.PropertyInfo.SetValue(_entity, value);
}

public sealed class DbResult<T>
{
    public bool IsSuccess { get; init; }
    public Exception? ErrorException { get; init; }
    public T? Data { get; init; }
}

public sealed class AdoProvider
{
    private readonly SqlSugarClient _client;

    internal AdoProvider(SqlSugarClient client) => _client = client;

    public DataTable GetDataTable(string sql) => _client.Read(sql, reader =>
    {
        var table = new DataTable();
        table.Load(reader);
        return table;
    });

    /// <summary>
    /// Everything the action does through this client runs on one connection and transaction,
    /// committed when it ends. An exception rolls the transaction back and is returned in the
    /// result (IsSuccess false, ErrorException), not rethrown.
    /// </summary>
    public async Task<DbResult<bool>> UseTranAsync(Func<Task> action)
    {
        using var connection = _client.Open();
        // Disposing the transaction without a commit rolls it back.
        using var transaction = connection.BeginTransaction();
        _client.Transaction.Value = transaction;
        try
        {
            await action();
            transaction.Commit();
            return new DbResult<bool> { IsSuccess = true, Data = true };
        }
        catch (Exception exception)
        {
            return new DbResult<bool> { IsSuccess = false, ErrorException = exception };
        }
        finally
        {
            _client.Transaction.Value = null;
        }
    }
}
