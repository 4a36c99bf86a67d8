/*
 * Exercises the generic Repository, UserRepository and QuestionRepository against a fresh
 * temporary database: single-row insert, read, update and delete, lookups by phone, user name,
 * point and type, and the range operations. The second test checks that Ado.UseTranAsync rolls
 * back a row inserted inside a delegate that throws, and reports the error instead of rethrowing
 * it.
 */
using EasyGeneratePaper.Data.Entities;
using EasyGeneratePaper.Data.Ids;
using EasyGeneratePaper.Data.Repositories;

namespace EasyGeneratePaper.Tests.Data;

public sealed class RepositoryTests : TempDatabase
{
    [Fact]
    public async Task Repositories_AddReadUpdateAndDeleteRowsWithGeneratedIds()
    {
        var scope = CreateScope();

        // Without a generator the scope's insert hook gives the key.
        var points = new Repository<TestPointTree>(scope);
        var point = new TestPointTree { NodeText = "函数" };
        await points.InsertAsync(point);
        point.NodeText = "函数与导数";
        await points.UpdateAsync(point);
        Assert.True(point.Id > 0);
        Assert.Equal("函数与导数", (await points.GetByIdAsync(point.Id))!.NodeText);
        await points.DeleteAsync(point.Id);
        Assert.Null(await points.GetByIdAsync(point.Id));

        // Here the key comes from a SnowflakeIdGenerator rather than from the scope's insert hook.
        var users = new UserRepository(scope, new SnowflakeIdGenerator());
        var user = new SystemUser { Phone = "13800000000", Password = "hash", UserName = "张老师" };
        await users.InsertAsync(user);
        Assert.Equal(user.Id, (await users.GetByPhoneAsync("13800000000"))?.Id);
        Assert.Null(await users.GetByUserNameAsync("李老师"));

        // A list of new rows, each with Id 0, as an audit inserts one row per test point.
        var questions = new QuestionRepository(scope);
        var rows = new List<TestQuestionAudited>
        {
            new() { TestQuestionId = 1, TestPointId = 7, TestQuestionType = 3, CreateTime = new DateTime(2024, 1, 5, 8, 30, 0) },
            new() { TestQuestionId = 1, TestPointId = 8, TestQuestionType = 3 }
        };
        await questions.InsertRangeAsync(rows);
        // Rows inserted with Id 0 get keys that rise in list order and lie above the user's key
        // created earlier.
        Assert.True(rows[0].Id > user.Id && rows[1].Id > rows[0].Id);
        // A CreateTime set explicitly is stored as given.
        Assert.Equal(new DateTime(2024, 1, 5, 8, 30, 0), (await questions.GetByPointIdAsync(7)).Single().CreateTime);
        rows.ForEach(r => r.UseTimes = 2);
        await questions.UpdateRangeAsync(rows);
        Assert.All(await questions.GetByTypeAsync(3), r => Assert.Equal(2, r.UseTimes));
        // DeleteRangeAsync takes the keys boxed as object.
        await questions.DeleteRangeAsync(rows.Select(r => (object)r.Id));
        Assert.Empty(await questions.GetListAsync());
    }

    [Fact]
    public async Task UseTranAsync_DelegateThrows_LeavesNoRowAndReturnsTheError()
    {
        var scope = CreateScope();
        var questions = new QuestionRepository(scope);

        // UseTranAsync catches the delegate's exception and returns it in the result.
        var result = await scope.Ado.UseTranAsync(async () =>
        {
            await questions.InsertAsync(new TestQuestionAudited { TestQuestionId = 1 });
            // Inside the transaction the inserted row is already visible.
            Assert.Single(await questions.GetListAsync());
            throw new InvalidOperationException("题目不存在");
        });

        Assert.False(result.IsSuccess);
        Assert.IsType<InvalidOperationException>(result.ErrorException);

        // After the rollback, the row inserted inside the transaction is gone.
        Assert.Empty(await questions.GetListAsync());
    }
}
