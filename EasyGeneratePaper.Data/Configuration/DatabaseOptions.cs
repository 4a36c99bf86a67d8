/*
 * Holds database settings that default to SQLite with automatic table creation, and builds SQLite
 * connection strings with a 60-second default timeout.
 */
namespace EasyGeneratePaper.Data.Configuration;

public sealed class DatabaseOptions
{
    public DatabaseType DatabaseType { get; set; } = DatabaseType.Sqlite;

    public string ConnectionString { get; set; } = string.Empty;

    public bool EnableAutoCreateTable { get; set; } = true;

    public static string CreateSqliteConnectionString(string dbFilePath, string? password = null)
    {
        // A null or empty password leaves out the Password key, so "a.db" gives
        // "DataSource=a.db;Default Timeout=60".
        if (!string.IsNullOrEmpty(password))
        {
            return $"DataSource={dbFilePath};Password={password};Default Timeout=60";
        }

        return $"DataSource={dbFilePath};Default Timeout=60";
    }
}

public enum DatabaseType
{
    Sqlite = 0,
    MySql = 1,
    SqlServer = 2
}
