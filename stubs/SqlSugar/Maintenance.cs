// Stand-in for the SqlSugar ORM (not served here): entity mapping, table creation and schema
// maintenance on SQLite.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar;

public sealed class EntityMaintenance
{
    public EntityInfo GetEntityInfo<T>() => EntityInfo.Of(typeof(T));
}

/// <summary>
/// An entity's table: the [SugarTable] name, and one column per public property under the
/// property's name.
/// </summary>
public sealed class EntityInfo
{
    private static readonly ConcurrentDictionary<Type, EntityInfo> Cache = new();

    private EntityInfo(Type type)
    {
        TableName = type.GetCustomAttribute<SugarTableAttribute>()?.TableName ?? type.Name;
        Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .Select(p => new EntityColumnInfo(p))
            .ToList();
    }

    public List<EntityColumnInfo> Columns { get; }
    internal string TableName { get; }
    internal EntityColumnInfo Key => Columns.First(c => c.IsPrimarykey);

    internal static EntityInfo Of(Type type) => Cache.GetOrAdd(type, t => new EntityInfo(t));
}

public sealed class EntityColumnInfo
{
    internal EntityColumnInfo(PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<SugarColumnAttribute>();
        PropertyInfo = property;
        IsPrimarykey = attribute?.IsPrimaryKey == true;
        IsIdentity = attribute?.IsIdentity == true;
    }

    public PropertyInfo PropertyInfo { get; }
    public bool IsPrimarykey { get; }
    internal bool IsIdentity { get; }
    internal string Name => PropertyInfo.Name;

    /// <summary>
    /// The column's definition: an identity key is INTEGER PRIMARY KEY AUTOINCREMENT, and every
    /// other column but the key is nullable.
    /// </summary>
    internal string Definition
    {
        get
        {
            var type = Nullable.GetUnderlyingType(PropertyInfo.PropertyType) ?? PropertyInfo.PropertyType;
            var sqlType = type == typeof(string) ? "TEXT"
                : type == typeof(double) || type == typeof(float) || type == typeof(decimal) ? "REAL"
                : type == typeof(DateTime) ? "DATETIME"
                : "INTEGER";
            return $"[{Name}] {sqlType}" + (IsIdentity ? " PRIMARY KEY AUTOINCREMENT" : IsPrimarykey ? " PRIMARY KEY" : "");
        }
    }

    /// <summary>
    /// Converts a stored value: a DateTime from text or from ticks, a bool from 0/1.
    /// </summary>
    internal static object FromDb(object value, Type propertyType)
    {
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        if (type == typeof(DateTime))
        {
            return value is string text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                : new DateTime(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        }

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
}

public sealed class DbColumnInfo
{
    public string DbColumnName { get; init; } = string.Empty;
}

public sealed class CodeFirst
{
    private readonly SqlSugarClient _client;

    internal CodeFirst(SqlSugarClient client) => _client = client;

    /// <summary>
    /// Creates missing tables and adds missing columns to existing ones; a column is never dropped.
    /// </summary>
    public void InitTables(params Type[] entityTypes)
    {
        foreach (var entity in entityTypes.Select(EntityInfo.Of))
        {
            _client.Execute($"CREATE TABLE IF NOT EXISTS [{entity.TableName}] ({string.Join(", ", entity.Columns.Select(c => c.Definition))})");
            var existing = _client.DbMaintenance.GetColumnInfosByTableName(entity.TableName, false)
                .Select(c => c.DbColumnName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var column in entity.Columns.Where(c => !existing.Contains(c.Name)))
            {
                _client.Execute($"ALTER TABLE [{entity.TableName}] ADD COLUMN {column.Definition}");
            }
        }
    }
}

public sealed class DbMaintenance
{
    private readonly SqlSugarClient _client;

    internal DbMaintenance(SqlSugarClient client) => _client = client;

    /// <summary>
    /// Only SQL Server needs it; SQLite creates its file when it opens.
    /// </summary>
    public void CreateDatabase() => throw new NotSupportedException("Only SQLite is supported.");

    public List<DbColumnInfo> GetColumnInfosByTableName(string tableName, bool isCache)
        => _client.ReadNames("SELECT name FROM pragma_table_info(@p0)", tableName)
            .Select(name => new DbColumnInfo { DbColumnName = name })
            .ToList();

    public void DropColumn(string tableName, string columnName)
        => _client.Execute($"ALTER TABLE [{tableName}] DROP COLUMN [{columnName}]");

    public List<string> GetIndexList(string tableName)
        => _client.ReadNames("SELECT name FROM pragma_index_list(@p0)", tableName);

    public void CreateIndex(string tableName, string[] columnNames, string indexName, bool isUnique)
        => _client.Execute($"CREATE {(isUnique ? "UNIQUE " : "")}INDEX [{indexName}] ON [{tableName}] ({string.Join(", ", columnNames.Select(c => $"[{c}]"))})");

    /// <summary>
    /// Copies the database into a new file with SQLite's online backup.
    /// </summary>
    public void BackupDataBase(string? databaseName, string fullFileName)
    {
        using var source = _client.Open();
        // Unpooled, so the backup file is not held open afterwards.
        using var target = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = fullFileName, Pooling = false }.ConnectionString);
        source.BackupDatabase(target);
    }
}
