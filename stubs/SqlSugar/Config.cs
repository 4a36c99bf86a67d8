// Stand-in for the SqlSugar ORM (not served here): connection settings, enums and mapping attributes.
namespace SqlSugar;

public sealed class ConnectionConfig
{
    public DbType DbType { get; set; }
    public string ConnectionString { get; set; } = string.Empty;
    public bool IsAutoCloseConnection { get; set; }
    public InitKeyType InitKeyType { get; set; }
}

public enum DbType
{
    Sqlite,
    MySql,
    SqlServer
}

public enum InitKeyType
{
    Attribute
}

public enum OrderByType
{
    Asc,
    Desc
}

/// <summary>
/// Names the table of an entity; without it the class name is used.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SugarTableAttribute(string tableName) : Attribute
{
    public string TableName { get; } = tableName;
}

/// <summary>
/// Column settings. SQLite takes its column type from the property type, so ColumnDataType,
/// Length and IsNullable are kept but not applied: every column but the key is nullable.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SugarColumnAttribute : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string? ColumnDataType { get; set; }
    public int Length { get; set; }
    public bool IsNullable { get; set; }
}
