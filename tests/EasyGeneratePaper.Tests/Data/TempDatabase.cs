using EasyGeneratePaper.Data.Configuration;
using Microsoft.Data.Sqlite;
using SqlSugar;

namespace EasyGeneratePaper.Tests.Data;

/// <summary>
/// A database file in a new temporary folder, opened the way the program opens it.
/// </summary>
public abstract class TempDatabase : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("egp-data-").FullName;

    protected string DbPath => Path.Combine(_root, "SoftwareDataBase.db");

    protected SqlSugarScope CreateScope() => DatabaseFactory.CreateScope(new DatabaseOptions
    {
        ConnectionString = DatabaseOptions.CreateSqliteConnectionString(DbPath)
    });

    /// <summary>Writes rows the way an older version of the program left them.</summary>
    protected void ExecuteRaw(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DbPath}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }
}
