/*
 * Opens temporary database files through DatabaseFactory.CreateScope (set up by TempDatabase) and
 * checks the schema and the one-time data migrations it applies. On an empty file the test expects
 * the full table list and one ParameterStore flag per migration. A second CreateScope must leave
 * those flags with the same Ids, so each migration is recorded once and not run again. The other
 * tests seed old-layout tables with raw SQL before the first CreateScope and check how the rows
 * were converted.
 */
using System.Data;
using EasyGeneratePaper.Data.Entities;

namespace EasyGeneratePaper.Tests.Data;

public sealed class DatabaseFactoryTests : TempDatabase
{
    [Fact]
    public void CreateScope_OnNewFile_CreatesTablesAndRunsEachMigrationOnce()
    {
        var scope = CreateScope();

        // The name filter leaves out SQLite's own internal tables.
        var tables = scope.Ado.GetDataTable("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'")
            .Rows.Cast<DataRow>().Select(r => (string)r["name"]);
        Assert.Equal(
            ["GeneratePaperHistory", "ParameterStore", "SystemUser", "TestPointTree", "TestQuestionAudited",
             "TestQuestionContentSource", "TestQuestionDuplicateCheck", "TestQuestionDuplicateCheckResult",
             "TestQuestionOrgin", "TestQuestionType"],
            tables.Order());
        var flags = scope.Queryable<ParameterStore>().OrderBy(p => p.Id).ToList();
        Assert.Equal(
            ["GeneratePaperHistory.CreateTimeMigrated", "TestPointTree.SortOrderMigrated",
             "TestQuestionAudited.CreateTimeMigrated", "TestQuestionContentSource.AuditedFieldsMigrated",
             "TestQuestionContentSource.Deduplicated", "TestQuestionContentSource.QuestionNoMigrated",
             "TestQuestionDuplicateCheck.InputDateTimeMigrated", "TestQuestionOrgin.SortOrderMigrated",
             "TestQuestionType.SortOrderMigrated"],
            flags.Select(p => p.ParameterName).Order());
        Assert.All(flags, p => Assert.True(p.Id > 0));

        var again = CreateScope().Queryable<ParameterStore>().OrderBy(p => p.Id).ToList();

        // Identical Ids show that the second open neither added nor recreated any flag row.
        Assert.Equal(flags.Select(p => p.Id), again.Select(p => p.Id));
    }

    [Fact]
    public void CreateScope_NumbersBlankQuestionNosAfterTheDaysHighestAndAddsUniqueIndex()
    {
        // The old layout stores QuestionNo as TEXT, with both NULL and empty strings standing for
        // a blank number.
        ExecuteRaw("""
            CREATE TABLE TestQuestionContentSource (Id INTEGER PRIMARY KEY, TestQuestionContent TEXT, TestQuestionId INTEGER, CreateTime DATETIME, QuestionNo TEXT);
            INSERT INTO TestQuestionContentSource VALUES
                (1, 'a', 11, '2024-01-05 09:00:00', '20240105000007'),
                (2, 'b', 12, '2024-01-05 10:00:00', NULL),
                (3, 'c', 13, '2024-01-05 08:00:00', ''),
                (4, 'd', 14, '2024-01-06 08:00:00', NULL);
            """);

        var scope = CreateScope();

        var numbers = scope.Queryable<TestQuestionContentSource>().OrderBy(x => x.Id).Select(x => x.QuestionNo).ToList();
        // On the first day the highest existing counter is 7, so the blanks get 8 and 9 in
        // CreateTime order: the 08:00 row (Id 3) gets 8 and the 10:00 row (Id 2) gets 9. The next
        // day's row starts again at 000001.
        Assert.Equal(["20240105000007", "20240105000009", "20240105000008", "20240106000001"], numbers);
        var index = scope.Ado.GetDataTable("SELECT [unique] FROM pragma_index_list('TestQuestionContentSource') WHERE name = 'IX_TestQuestionContentSource_QuestionNo'");
        Assert.Equal(1L, index.Rows[0][0]);
    }

    [Fact]
    public void CreateScope_CopiesOldInputDateTimeAndTakesNowForOutOfRangeTicks()
    {
        ExecuteRaw($"""
            CREATE TABLE TestQuestionAudited (Id INTEGER PRIMARY KEY, TestQuestionId INTEGER, InputDateTime INTEGER);
            INSERT INTO TestQuestionAudited VALUES (1, 11, {new DateTime(2024, 1, 5, 8, 30, 0).Ticks}), (2, 12, 9000000000000000000);
            """);
        var before = DateTime.Now;

        var scope = CreateScope();

        var rows = scope.Queryable<TestQuestionAudited>().OrderBy(x => x.Id).ToList();
        Assert.Equal(new DateTime(2024, 1, 5, 8, 30, 0), rows[0].CreateTime);
        // The out-of-range row receives the current time, bounded by the times read before and
        // after CreateScope.
        Assert.InRange(rows[1].CreateTime, before, DateTime.Now);
        // After its values are copied into CreateTime, the old InputDateTime column is dropped.
        Assert.DoesNotContain(scope.DbMaintenance.GetColumnInfosByTableName("TestQuestionAudited", false), c => c.DbColumnName == "InputDateTime");
    }
}
