/*
 * Builds a SqlSugarScope for the configured database type and, when automatic table creation is
 * enabled, creates the tables and then runs a fixed sequence of data migrations on every start.
 * Most migrations first look for a named flag row in ParameterStore, and write that row only after
 * their changes succeed, so a finished step is skipped next time and a failed step runs again. The
 * two column backfills keep no flag; they run each time and touch only NULL values. A snowflake id
 * hook is registered on the clients the scope creates, filling zero primary keys on object
 * inserts. Order matters: later steps read CreateTime values and single rows per question that
 * earlier steps produce.
 */
using System.Data;
using System.Reflection;
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Ids;
using SqlSugar;
using SQLitePCL;
using DbType = SqlSugar.DbType;

namespace EasyGeneratePaper.Data.Configuration;

/// <summary>
/// Static entry point; holds no state of its own, so every call to CreateScope builds a separate
/// scope and repeats the checks against the database.
/// </summary>
public static class DatabaseFactory
{
    /// <summary>
    /// Throws ArgumentNullException for null options, ArgumentException for a blank or whitespace
    /// connection string, and NotSupportedException for a database type outside the three mapped
    /// ones. When EnableAutoCreateTable is false the scope is returned with no schema or data work
    /// done.
    /// </summary>
    public static SqlSugarScope CreateScope(DatabaseOptions options, ISnowflakeIdGenerator? idGenerator = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (string.IsNullOrWhiteSpace(options.ConnectionString))
        {
            throw new ArgumentException("连接字符串不能为空", nameof(options));
        }

        if (options.DatabaseType == DatabaseType.Sqlite)
        {
            // Initializes the SQLitePCL native bundle, which has to happen before the SQLite
            // provider opens a connection; other database types skip it.
            Batteries_V2.Init();
        }

        // A single generator instance is captured by the configuration callback, so every client
        // the scope creates draws ids from the same object.
        var generator = idGenerator ?? new SnowflakeIdGenerator();
        // IsAutoCloseConnection closes the connection after each command, and
        // InitKeyType.Attribute takes primary key and identity settings from the entity
        // attributes.
        var scope = new SqlSugarScope(new ConnectionConfig
        {
            DbType = ToSqlSugarDbType(options.DatabaseType),
            ConnectionString = options.ConnectionString,
            IsAutoCloseConnection = true,
            InitKeyType = InitKeyType.Attribute
        }, db =>
        {
            // The callback receives each client as it is configured, so the insert hook is
            // attached to every client rather than only the first.
            RegisterSnowflakeIdAop(db, generator);
        });

        if (options.EnableAutoCreateTable)
        {
            if (options.DatabaseType == DatabaseType.SqlServer)
            {
                // SQL Server needs the database itself to exist before tables can be created in
                // it, so it is created first; the other types skip this step.
                scope.DbMaintenance.CreateDatabase();
            }

            // Tables must exist before any migration queries them, ParameterStore included, since
            // it holds the flags. The audited CreateTime step runs before the content-source copy,
            // which reads audit.CreateTime. Deduplication runs before the question-number step, so
            // that step sees one source row per question.
            EnsureTables(scope);
            MigrateTestPointTreeSortOrder(scope);
            MigrateQuestionParameterSortOrder<TestQuestionType>(scope, "TestQuestionType.SortOrderMigrated");
            MigrateQuestionParameterSortOrder<TestQuestionOrgin>(scope, "TestQuestionOrgin.SortOrderMigrated");
            MigrateTestQuestionTypeSpacingLines(scope);
            MigrateQuestionParameterIsEnabled<TestQuestionType>(scope, "TestQuestionType");
            MigrateQuestionParameterIsEnabled<TestQuestionOrgin>(scope, "TestQuestionOrgin");
            MigrateTestQuestionAuditedCreateTime(scope);
            MigrateGeneratePaperHistoryCreateTime(scope, options.DatabaseType);
            MigrateTestQuestionDuplicateCheckInputDateTime(scope, options.DatabaseType);
            DeduplicateTestQuestionContentSource(scope);
            MigrateTestQuestionContentSourceAuditedFields(scope);
            MigrateTestQuestionContentSourceQuestionNo(scope);
        }

        return scope;
    }

    /// <summary>
    /// Creates tables for the listed entities from their attribute mappings; every later query in
    /// this class assumes these tables exist.
    /// </summary>
    private static void EnsureTables(SqlSugarScope scope)
    {
        scope.CodeFirst.InitTables(
            typeof(TestQuestionAudited),
            typeof(TestQuestionDuplicateCheckResult),
            typeof(TestQuestionContentSource),
            typeof(TestQuestionDuplicateCheck),
            typeof(SystemUser),
            typeof(TestPointTree),
            typeof(ParameterStore),
            typeof(TestQuestionType),
            typeof(TestQuestionOrgin),
            typeof(GeneratePaperHistory));
    }

    /// <summary>
    /// Numbers sibling nodes 1, 2, 3… within each ParentId in Id order. Example: children of one
    /// parent with Ids 30, 12 and 20 get SortOrder 2, 3 and 1. An empty table just records the
    /// flag.
    /// </summary>
    private static void MigrateTestPointTreeSortOrder(SqlSugarScope scope)
    {
        var alreadyMigrated = scope.Queryable<ParameterStore>()
            .First(p => p.ParameterName == "TestPointTree.SortOrderMigrated") != null;

        if (alreadyMigrated)
        {
            return;
        }

        var nodes = scope.Queryable<TestPointTree>().ToList();
        if (nodes.Count == 0)
        {
            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestPointTree.SortOrderMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
            return;
        }

        // If any node already has a SortOrder, nothing is changed and no flag is written, so
        // hand-set orders are never overwritten and this check repeats on every start.
        var hasNonZeroSortOrder = nodes.Any(n => n.SortOrder != 0);
        if (hasNonZeroSortOrder)
        {
            return;
        }

        foreach (var group in nodes.GroupBy(n => n.ParentId))
        {
            int seq = 0;
            foreach (var node in group.OrderBy(n => n.Id))
            {
                node.SortOrder = ++seq;
            }
        }

        // Only the SortOrder column is written, matched by primary key, so other fields loaded
        // here cannot overwrite concurrent edits to other columns.
        scope.Updateable(nodes).UpdateColumns(n => new { n.SortOrder }).ExecuteCommand();

        scope.Insertable(new ParameterStore
        {
            ParameterName = "TestPointTree.SortOrderMigrated",
            ParameterValue = "true",
            CreateDatetime = DateTime.Now
        }).ExecuteCommand();
    }

    /// <summary>
    /// Same rule as the tree migration, but one sequence runs across the whole table with no parent
    /// grouping. Example: Ids 5, 2 and 9 get 2, 1 and 3. The caller supplies a distinct flag name
    /// per entity type.
    /// </summary>
    private static void MigrateQuestionParameterSortOrder<T>(SqlSugarScope scope, string migratedFlag)
        where T : class, ISortableEntity, new()
    {
        var alreadyMigrated = scope.Queryable<ParameterStore>()
            .First(p => p.ParameterName == migratedFlag) != null;

        if (alreadyMigrated)
        {
            return;
        }

        var items = scope.Queryable<T>().ToList();
        if (items.Count == 0)
        {
            scope.Insertable(new ParameterStore
            {
                ParameterName = migratedFlag,
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
            return;
        }

        // Any non-zero SortOrder leaves the table as it is and writes no flag, so the check runs
        // again on later starts.
        if (items.Any(i => i.SortOrder != 0))
        {
            return;
        }

        int seq = 0;
        foreach (var item in items.OrderBy(i => i.Id))
        {
            item.SortOrder = ++seq;
        }

        scope.Updateable(items).UpdateColumns(x => new { x.SortOrder }).ExecuteCommand();

        scope.Insertable(new ParameterStore
        {
            ParameterName = migratedFlag,
            ParameterValue = "true",
            CreateDatetime = DateTime.Now
        }).ExecuteCommand();
    }

    /// <summary>
    /// Sets QuestionSpacingLines to 1 wherever it is NULL; it keeps no flag and is skipped entirely
    /// if the column is not present.
    /// </summary>
    private static void MigrateTestQuestionTypeSpacingLines(SqlSugarScope scope)
    {
        var columns = scope.DbMaintenance.GetColumnInfosByTableName("TestQuestionType", false);
        var hasColumn = columns.Any(c => string.Equals(c.DbColumnName, "QuestionSpacingLines", StringComparison.OrdinalIgnoreCase));
        if (!hasColumn)
        {
            return;
        }

        scope.Updateable<TestQuestionType>()
            .SetColumns(x => new TestQuestionType { QuestionSpacingLines = 1 })
            .Where("QuestionSpacingLines IS NULL")
            .ExecuteCommand();
    }

    /// <summary>
    /// Sets IsEnabled to true wherever it is NULL. The tableName checked for the column must be the
    /// table T maps to, because the update itself is built from T.
    /// </summary>
    private static void MigrateQuestionParameterIsEnabled<T>(SqlSugarScope scope, string tableName)
        where T : class, IEnableableEntity, new()
    {
        var columns = scope.DbMaintenance.GetColumnInfosByTableName(tableName, false);
        var hasColumn = columns.Any(c => string.Equals(c.DbColumnName, "IsEnabled", StringComparison.OrdinalIgnoreCase));
        if (!hasColumn)
        {
            return;
        }

        scope.Updateable<T>()
            .SetColumns(x => new T { IsEnabled = true })
            .Where("IsEnabled IS NULL")
            .ExecuteCommand();
    }

    /// <summary>
    /// Moves the value of the old InputDateTime column into CreateTime, then drops InputDateTime.
    /// If the column is already gone, only the flag is written.
    /// </summary>
    private static void MigrateTestQuestionAuditedCreateTime(SqlSugarScope scope)
    {
        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "TestQuestionAudited.CreateTimeMigrated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var columns = scope.DbMaintenance.GetColumnInfosByTableName("TestQuestionAudited", false);
            var hasInputDateTimeColumn = columns.Any(c => string.Equals(c.DbColumnName, "InputDateTime", StringComparison.OrdinalIgnoreCase));

            if (!hasInputDateTimeColumn)
            {
                scope.Insertable(new ParameterStore
                {
                    ParameterName = "TestQuestionAudited.CreateTimeMigrated",
                    ParameterValue = "true",
                    CreateDatetime = DateTime.Now
                }).ExecuteCommand();
                return;
            }

            // CAST to TEXT reads the raw stored value, whether it was saved as a tick count or as
            // a date string.
            var dataTable = scope.Ado.GetDataTable("SELECT Id, CAST(InputDateTime AS TEXT) AS InputDateTimeText FROM TestQuestionAudited WHERE InputDateTime IS NOT NULL");
            
            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    long id = Convert.ToInt64(row["Id"]);
                    string? ticksStr = row["InputDateTimeText"]?.ToString();
                    
                    // Rows whose text is blank are skipped and keep their current CreateTime.
                    if (!string.IsNullOrWhiteSpace(ticksStr))
                    {
                        DateTime createTime;
                        // A positive integer inside DateTime's tick range is taken as ticks, so
                        // 638000000000000000 becomes new DateTime(638000000000000000). Otherwise a
                        // date string such as "2023-05-01 08:30" is parsed with the current
                        // culture, and text that fits neither becomes the current time.
                        if (long.TryParse(ticksStr.Trim(), out var ticks) && ticks > 0
                            && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                        {
                            createTime = new DateTime(ticks);
                        }
                        else if (DateTime.TryParse(ticksStr.Trim(), out var dt))
                        {
                            createTime = dt;
                        }
                        else
                        {
                            createTime = DateTime.Now;
                        }

                        scope.Updateable<TestQuestionAudited>()
                            .SetColumns(it => new TestQuestionAudited { CreateTime = createTime })
                            .Where(it => it.Id == id)
                            .ExecuteCommand();
                    }
                }
            }

            // The column is dropped before the flag is written. If writing the flag fails, the
            // next run finds no InputDateTime column and only writes the flag.
            scope.DbMaintenance.DropColumn("TestQuestionAudited", "InputDateTime");

            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestQuestionAudited.CreateTimeMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            // Rethrows the exception unchanged, so the failure leaves CreateScope and the flag
            // stays unwritten for a retry.
            throw;
        }
    }

    /// <summary>
    /// Runs only on SQLite. It rewrites each stored CreateTime in place using the same
    /// ticks-then-string-then-now rule, and keeps the column.
    /// </summary>
    private static void MigrateGeneratePaperHistoryCreateTime(SqlSugarScope scope, DatabaseType databaseType)
    {
        if (databaseType != DatabaseType.Sqlite)
        {
            return;
        }

        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "GeneratePaperHistory.CreateTimeMigrated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var dataTable = scope.Ado.GetDataTable("SELECT Id, CAST(CreateTime AS TEXT) AS CreateTimeText FROM GeneratePaperHistory WHERE CreateTime IS NOT NULL");

            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    long id = Convert.ToInt64(row["Id"]);
                    string? ticksStr = row["CreateTimeText"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(ticksStr))
                    {
                        DateTime createTime;
                        if (long.TryParse(ticksStr.Trim(), out var ticks) && ticks > 0
                            && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                        {
                            createTime = new DateTime(ticks);
                        }
                        else if (DateTime.TryParse(ticksStr.Trim(), out var dt))
                        {
                            createTime = dt;
                        }
                        else
                        {
                            createTime = DateTime.Now;
                        }

                        scope.Updateable<GeneratePaperHistory>()
                            .SetColumns(it => new GeneratePaperHistory { CreateTime = createTime })
                            .Where(it => it.Id == id)
                            .ExecuteCommand();
                    }
                }
            }

            scope.Insertable(new ParameterStore
            {
                ParameterName = "GeneratePaperHistory.CreateTimeMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Runs only on SQLite and normalizes InputDateTime with the same parsing rule. Rows are
    /// matched by TestQuestionId, so every row sharing that id receives the value parsed from
    /// whichever row is processed last.
    /// </summary>
    private static void MigrateTestQuestionDuplicateCheckInputDateTime(SqlSugarScope scope, DatabaseType databaseType)
    {
        if (databaseType != DatabaseType.Sqlite)
        {
            return;
        }

        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "TestQuestionDuplicateCheck.InputDateTimeMigrated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var dataTable = scope.Ado.GetDataTable("SELECT TestQuestionId, CAST(InputDateTime AS TEXT) AS InputDateTimeText FROM TestQuestionDuplicateCheck WHERE InputDateTime IS NOT NULL");

            if (dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    long testQuestionId = Convert.ToInt64(row["TestQuestionId"]);
                    string? ticksStr = row["InputDateTimeText"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(ticksStr))
                    {
                        DateTime inputDateTime;
                        if (long.TryParse(ticksStr.Trim(), out var ticks) && ticks > 0
                            && ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks)
                        {
                            inputDateTime = new DateTime(ticks);
                        }
                        else if (DateTime.TryParse(ticksStr.Trim(), out var dt))
                        {
                            inputDateTime = dt;
                        }
                        else
                        {
                            inputDateTime = DateTime.Now;
                        }

                        scope.Updateable<TestQuestionDuplicateCheck>()
                            .SetColumns(it => new TestQuestionDuplicateCheck { InputDateTime = inputDateTime })
                            .Where(it => it.TestQuestionId == testQuestionId)
                            .ExecuteCommand();
                    }
                }
            }

            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestQuestionDuplicateCheck.InputDateTimeMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Keeps only the lowest-Id row for each TestQuestionId and deletes the rest. Example: rows
    /// with Ids 7, 3 and 9 for one question keep 3 and delete 7 and 9.
    /// </summary>
    private static void DeduplicateTestQuestionContentSource(SqlSugarScope scope)
    {
        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "TestQuestionContentSource.Deduplicated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var sources = scope.Queryable<TestQuestionContentSource>().ToList();
            if (sources.Count == 0)
            {
                scope.Insertable(new ParameterStore
                {
                    ParameterName = "TestQuestionContentSource.Deduplicated",
                    ParameterValue = "true",
                    CreateDatetime = DateTime.Now
                }).ExecuteCommand();
                return;
            }

            var idsToDelete = sources
                .GroupBy(x => x.TestQuestionId)
                .SelectMany(g => g.OrderBy(x => x.Id).Skip(1))
                .Select(x => x.Id)
                .ToList();

            // No duplicates still records the flag, so the full-table scan is not repeated.
            if (idsToDelete.Count == 0)
            {
                scope.Insertable(new ParameterStore
                {
                    ParameterName = "TestQuestionContentSource.Deduplicated",
                    ParameterValue = "true",
                    CreateDatetime = DateTime.Now
                }).ExecuteCommand();
                return;
            }

            // The surviving ids are never in this list, because Skip(1) drops the lowest Id from
            // each group.
            scope.Deleteable<TestQuestionContentSource>()
                .Where(x => idsToDelete.Contains(x.Id))
                .ExecuteCommand();

            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestQuestionContentSource.Deduplicated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Copies DifficultyValue, TestQuestionOrgin, UseTimes and CreateTime from the matching
    /// TestQuestionAudited row onto each content source.
    /// </summary>
    private static void MigrateTestQuestionContentSourceAuditedFields(SqlSugarScope scope)
    {
        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "TestQuestionContentSource.AuditedFieldsMigrated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var sources = scope.Queryable<TestQuestionContentSource>().ToList();
            if (sources.Count == 0)
            {
                scope.Insertable(new ParameterStore
                {
                    ParameterName = "TestQuestionContentSource.AuditedFieldsMigrated",
                    ParameterValue = "true",
                    CreateDatetime = DateTime.Now
                }).ExecuteCommand();
                return;
            }

            var testQuestionIds = sources
                .Select(s => s.TestQuestionId)
                .Distinct()
                .ToList();

            var audits = scope.Queryable<TestQuestionAudited>()
                .Where(a => testQuestionIds.Contains(a.TestQuestionId))
                .ToList();

            // If several audit rows share a TestQuestionId, the first one the query returns is
            // used.
            var auditDict = audits
                .GroupBy(a => a.TestQuestionId)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var source in sources)
            {
                if (auditDict.TryGetValue(source.TestQuestionId, out var audit))
                {
                    source.DifficultyValue = audit.DifficultyValue;
                    source.TestQuestionOrgin = audit.TestQuestionOrgin;
                    source.UseTimes = audit.UseTimes;
                    source.CreateTime = audit.CreateTime;
                }
            }

            // Sources with no matching audit are written back with their own loaded values, so
            // their data is unchanged.
            scope.Updateable(sources)
                .UpdateColumns(s => new
                {
                    s.DifficultyValue,
                    s.TestQuestionOrgin,
                    s.UseTimes,
                    s.CreateTime
                })
                .ExecuteCommand();

            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestQuestionContentSource.AuditedFieldsMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Gives every source with a blank QuestionNo a 14-character number: the yyyyMMdd of its
    /// CreateTime plus a six-digit sequence that continues from the largest suffix already used on
    /// that date.
    /// </summary>
    private static void MigrateTestQuestionContentSourceQuestionNo(SqlSugarScope scope)
    {
        try
        {
            var alreadyMigrated = scope.Queryable<ParameterStore>()
                .First(p => p.ParameterName == "TestQuestionContentSource.QuestionNoMigrated") != null;

            if (alreadyMigrated)
            {
                return;
            }

            var list = scope.Queryable<TestQuestionContentSource>().ToList();
            if (list.Count == 0)
            {
                EnsureQuestionNoIndex(scope);
                scope.Insertable(new ParameterStore
                {
                    ParameterName = "TestQuestionContentSource.QuestionNoMigrated",
                    ParameterValue = "true",
                    CreateDatetime = DateTime.Now
                }).ExecuteCommand();
                return;
            }

            // Groups existing numbers by their first eight characters and keeps the highest
            // numeric suffix; a suffix that does not parse counts as 0. Example: 20240301000004
            // gives 20240301 → 4.
            var maxSuffixByDate = list
                .Where(x => !string.IsNullOrWhiteSpace(x.QuestionNo) && x.QuestionNo.Length >= 8)
                .GroupBy(x => x.QuestionNo!.Substring(0, 8))
                .ToDictionary(g => g.Key, g => g.Max(x =>
                {
                    var suffix = x.QuestionNo!.AsSpan(8);
                    return int.TryParse(suffix, out var n) ? n : 0;
                }));

            var unassigned = list.Where(x => string.IsNullOrWhiteSpace(x.QuestionNo)).ToList();
            // A default CreateTime counts as today's date. Dates are handled oldest first, and
            // within a date rows go by CreateTime, then Id. Example: with 4 already used, two
            // unassigned rows from 2024-03-01 get 20240301000005 and 20240301000006.
            foreach (var dateGroup in unassigned.GroupBy(x => x.CreateTime == default ? DateTime.Today : x.CreateTime.Date).OrderBy(g => g.Key))
            {
                var dateStr = dateGroup.Key.ToString("yyyyMMdd");
                var next = maxSuffixByDate.TryGetValue(dateStr, out var n) ? n : 0;
                foreach (var item in dateGroup.OrderBy(x => x.CreateTime).ThenBy(x => x.Id))
                {
                    // D6 pads to at least six digits; a value above 999999 just produces a longer
                    // suffix.
                    item.QuestionNo = dateStr + (++next).ToString("D6");
                }
            }

            scope.Updateable(unassigned)
                .UpdateColumns(s => new { s.QuestionNo })
                .ExecuteCommand();

            // The index is created only after numbering, so it is built over the filled values;
            // even the empty-table path creates it before writing the flag.
            EnsureQuestionNoIndex(scope);

            scope.Insertable(new ParameterStore
            {
                ParameterName = "TestQuestionContentSource.QuestionNoMigrated",
                ParameterValue = "true",
                CreateDatetime = DateTime.Now
            }).ExecuteCommand();
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Looks up the index by name, ignoring case, and creates it only when it is missing, so
    /// repeated calls are harmless. The final true argument asks for a unique index on QuestionNo.
    /// </summary>
    private static void EnsureQuestionNoIndex(SqlSugarScope scope)
    {
        const string indexName = "IX_TestQuestionContentSource_QuestionNo";
        var indexes = scope.DbMaintenance.GetIndexList("TestQuestionContentSource");
        if (!indexes.Any(i => string.Equals(i, indexName, StringComparison.OrdinalIgnoreCase)))
        {
            scope.DbMaintenance.CreateIndex("TestQuestionContentSource", ["QuestionNo"], indexName, true);
        }
    }

    /// <summary>
    /// Assigning DataExecuting replaces any earlier handler on this client. The hook runs for each
    /// column value before a command executes.
    /// </summary>
    private static void RegisterSnowflakeIdAop(SqlSugarClient client, ISnowflakeIdGenerator idGenerator)
    {
        client.Aop.DataExecuting = (oldValue, entityInfo) =>
        {
            // Only inserts of entity objects are handled; updates, deletes and other insert forms
            // pass through untouched.
            if (entityInfo.OperationType != DataFilterType.InsertByObject)
            {
                return;
            }

            var column = entityInfo.EntityColumnInfo;
            if (column is null || !column.IsPrimarykey)
            {
                return;
            }

            // A value that is not a long becomes null, and null compares unequal to 0, so only an
            // explicit long 0 continues. A caller-supplied nonzero id is kept as it is.
            long? current = oldValue is long value ? value : null;
            // The primary key property must also carry SnowflakeIdAttribute. Example: an entity
            // inserted with Id 0 on such a property receives idGenerator.NextId() in its place.
            if (current != 0 || column.PropertyInfo.GetCustomAttribute<SnowflakeIdAttribute>() is null)
            {
                return;
            }

            entityInfo.SetValue(idGenerator.NextId());
        };
    }

    /// <summary>
    /// Maps the application's enum onto SqlSugar's DbType. Any other value throws
    /// NotSupportedException while the connection config is being built, before any scope exists.
    /// </summary>
    private static DbType ToSqlSugarDbType(DatabaseType databaseType)
    {
        return databaseType switch
        {
            DatabaseType.Sqlite => DbType.Sqlite,
            DatabaseType.MySql => DbType.MySql,
            DatabaseType.SqlServer => DbType.SqlServer,
            _ => throw new NotSupportedException($"暂不支持的数据库类型：{databaseType}")
        };
    }
}
